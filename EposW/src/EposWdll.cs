/*
 * Exposes a COM-visible, byte-at-a-time interface over Easypos.EasyDll. StartLibProc chooses the
 * text encoding from an optional config file, then creates and initializes the device object; it
 * must run before any write, because writes call the static dll field. EasyposWrite collects bytes
 * into a shared buffer until CR, then decodes the line and hands it to LoadLine. Any IV text
 * present afterwards is stored as bytes, which EasyposRead returns one per call. All state is
 * static, so every instance shares one line buffer and one reply.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Configuration;
using System.Security;
using System.IO;
using Easypos;


namespace EposW
{
    [SuppressUnmanagedCodeSecurity]
    [ComVisible(true)]
    public class EposWdll
    {
        #region Variables

        private const byte ESC = 0x1B;
        private const byte CR = 0x0D;

        /// <summary>
        /// Read position in InfoData; it goes back to 0 when a new reply is stored or the current
        /// one is used up.
        /// </summary>
        private static int InfoPt = 0;

        /// <summary>
        /// Line buffer shared by all instances; it only grows, by doubling, and is never shrunk.
        /// </summary>
        private static byte[] In = new byte[8 * 1024];
        private static int InPt = 0;

        private static byte[] InfoData;

        private static Easypos.EasyDll dll;

        /// <summary>
        /// Decodes incoming lines only; replies are encoded with Encoding.Default whatever this is
        /// set to.
        /// </summary>
        static Encoding iso = Encoding.Default;
        #endregion Variables

        #region functions
        public short StartLibProc()
        {
            string codePage = GetConfigData("CodePage");
            if (!String.IsNullOrEmpty(codePage))
            {
                // Only the exact text "852" or utf8/utf-8 in any case changes the encoding; any
                // other value keeps the default.
                if (codePage == "852")
                {
                    iso = Encoding.GetEncoding("ibm852");
                }
                else if (codePage.ToLower() == "utf8" || codePage.ToLower() == "utf-8")
                {
                    iso = Encoding.GetEncoding("utf-8");
                }
            }

            dll = new Easypos.EasyDll();

            return ((short)dll.Init());
        }

        public void ExitLibProc()
        {
        }

        public short EasyposWrite(byte B)
        {
            uint lRC = 0;

            try
            {
                // ESC throws away a partly collected line.
                if (B == ESC)
                {
                    InPt = 0x00;
                }
                else if (B == CR)
                {
                    string Text = iso.GetString(In, 0x00, InPt);
                    // The line starts over before the device call, so a failed call leaves
                    // nothing behind for the next line.
                    InPt = 0x00;

                    lRC = dll.LoadLine(Text);
                    if (!String.IsNullOrEmpty(dll.IV))
                    {
                        // The reply is replaced only when IV is non-empty, so an unread earlier
                        // reply otherwise stays.
                        InfoData = System.Text.Encoding.Default.GetBytes(dll.IV);
                        InfoPt = 0;
                    }
                }
                else
                {
                    // A ';' at line start is dropped, and InPt stays 0, so every leading ';' goes:
                    // ";;AB" collects "AB".
                    if ((InPt == 0x00) && (B == 0x3B))
                    {
                        return (0);
                    }

                    // A line longer than the buffer doubles it, so no byte is lost.
                    if (InPt == In.Length) Array.Resize(ref In, In.Length * 2);
                    In[InPt++] = B;
                }
            }
            catch { return (-1); }
            // Data bytes and ESC return 0, CR returns LoadLine's code narrowed to Int16, and any
            // exception returns -1.
            return ((Int16)lRC);
        }

        public short EasyposWriteW(Int16 B)
        {
            // Only the low byte is kept, so 0x141 writes 0x41.
            return (EasyposWrite((byte)B));
        }

        public short EasyposWriteL(Int32 B)
        {
            return (EasyposWrite((byte)B));
        }

        public Byte EasyposRead()
        {
            try
            {
                if (InfoData != null)
                {
                    if (InfoData.Count() > InfoPt)
                    {
                        return (InfoData[InfoPt++]);
                    }

                    // After the last byte, one CR is returned and the reply cleared; later reads
                    // keep returning CR, which marks the end for the caller.
                    InfoPt = 0;
                    InfoData = null;
                }
            }
            catch { }
            return (CR);
        }

        public short EasyposReadW()
        {
            return (EasyposRead());
        }

        public short EasyposReadL()
        {
            return (EasyposRead());
        }
        #endregion functions

        /// <summary>
        /// Opens eKasa.config relative to the current directory and returns "" when the file, the
        /// key or its value is missing.
        /// </summary>
        private static string GetConfigData(string element)
        {
            string setting = "";

            string configFilePath = "eKasa.config";
            if (File.Exists(configFilePath))
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = configFilePath;
                Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                KeyValueConfigurationElement dllConfig = configuration.AppSettings.Settings[element];

                if (dllConfig != null)
                {
                    string value = dllConfig.Value;

                    if (!String.IsNullOrEmpty(value))
                    {
                        setting = value;
                    }
                }
            }

            return setting;
        }

    }
}
