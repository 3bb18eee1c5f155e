/*
 * Bridges a caller that writes and reads single bytes to a device object loaded at runtime.
 * StartLibProc must run first: it hooks assembly resolution, loads sellafen.dll from this
 * assembly's folder, creates the device object, picks the text encoding from the config file and
 * calls Init. SellafenWrite gathers bytes into a line and, on CR, decodes the line and passes it
 * to LoadLine. Any IV reply is stored as bytes, which SellafenRead returns one per call, then CR
 * once they run out. All state is static and shared by every caller.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Configuration;

namespace Eposw32
{
    public class EposW32dll
    {
        private const byte ESC = 27;
        private const byte CR = 13;
        
        static int InfoPt = 0;
        static byte[] InfoData;
        
        static dynamic dll;

        /// <summary>
        /// Maps a requested name such as "Foo, Version=..." to Foo.dll in this assembly's folder,
        /// returning null when no such file exists so that resolution fails as usual.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            AssemblyName assemblyName = new AssemblyName(args.Name);

            string dllPath = Path.Combine(folderPath, assemblyName.Name);
            if (!dllPath.EndsWith(".dll"))
            {
                dllPath = dllPath + ".dll";
            }
            if (File.Exists(dllPath))
            {
                return Assembly.LoadFile(dllPath);
            }
            else
            {
                return null;
            }
        }

        public static short StartLibProc()
        {
            uint lRC = 0;

            // The resolver lets dependencies of sellafen.dll load from this assembly's folder.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            Assembly asm = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sellafen.dll"));
            // Because dll is dynamic, Init, LoadLine and IV are bound only when called, and a
            // missing member throws at that point.
            dll = Activator.CreateInstance(asm.GetType("Sellafen.EasyDll"));

            // "852" must match exactly, while "utf8" and "utf-8" match in any case; any other
            // value keeps Encoding.Default.
            string configData = GetConfigData("CodePage");
            if (!String.IsNullOrEmpty(configData))
            {
                if(configData=="852")
                {
                    iso = Encoding.GetEncoding("ibm852");
                }
                else if(configData.ToLower()=="utf8" || configData.ToLower()=="utf-8")
                {
                    iso = Encoding.GetEncoding("utf-8");
                }
            }
            // If Init throws, the exception is swallowed and lRC stays 0.
            try
            {
                lRC = dll.Init();
            }
            catch
            {
            }
            // The unchecked cast keeps only the low 16 bits, so 65535 becomes -1.
            return (Int16)lRC;
        }

        public static void ExitLibProc()
        {
        }

        /// <summary>
        /// Used only to decode outgoing lines; IV replies are always encoded with Encoding.Default.
        /// </summary>
        static Encoding iso=Encoding.Default;

        /// <summary>
        /// Starts at 8192 bytes and doubles whenever a line fills it.
        /// </summary>
        static byte[] In = new byte[8192];
        static int InPt = 0;

        public static short SellafenWrite(byte B)
        {
            uint lRC = 0;
            
            try
            {
                if (B == ESC)
                {
                    // ESC is kept only when the line already starts with the ASCII bytes T, N and
                    // ';'; otherwise it discards everything gathered so far.
                    if (InPt >= 3 && In[0] == 84 && In[1] == 78 && In[2] == 59)
                    {
                        if (InPt == In.Length) Array.Resize(ref In, In.Length * 2);
                        In[InPt++] = B;
                    }
                    else
                        InPt = 0;
                }                    
                else if (B == CR)
                {
                    var s=iso.GetString(In, 0, InPt);
                    // The buffer is reset before the device call, so a throwing LoadLine leaves
                    // nothing behind for the next line.
                    InPt = 0;
                    lRC = dll.LoadLine(s);
                    // A non-empty IV replaces any unread reply and restarts reading at its first
                    // byte, while an empty or null IV leaves the previous reply in place.
                    if (!String.IsNullOrEmpty(dll.IV))
                    {
                        InfoData = Encoding.Default.GetBytes(dll.IV);
                        InfoPt = 0;
                    }
                }
                else
                {
                    // A ';' at the very start of a line is dropped.
                    if (InPt == 0 && B == ';')
                        return 0;
                    // A line longer than the buffer doubles it, so no byte is lost.
                    if (InPt == In.Length) Array.Resize(ref In, In.Length * 2);
                    In[InPt++] = B;
                }
            }
            catch
            {
                // Any failure, including one from LoadLine, is reported as -1.
                return -1;
            }
            return (Int16)lRC;
        }
        
        public static short SellafenWriteW(Int16 B)
        {
            // Only the low byte is passed on, so 0x010D arrives as 13 and ends the line.
            return SellafenWrite((byte)B);
        }
        
        public static short SellafenWriteL(Int32 B)
        {
            return SellafenWrite((byte)B);
        }

        public static byte SellafenRead()
        {
            try
            {
                // Once the reply is used up, the state is cleared and CR is returned, so CR marks
                // the end of each reply.
                if (InfoData != null && InfoPt < InfoData.Count() && InfoPt >= 0)
                {
                    return InfoData[InfoPt++];
                }
                else
                {
                    InfoPt = 0;
                    InfoData = null;
                }
            }
            catch
            {
            }
            return CR;
        }

        public static Int16 SellafenReadW()
        {
            // The byte widens to a value from 0 to 255.
            return SellafenRead();
        }
        public static Int16 SellafenReadL()
        {
            return SellafenRead();
        }

        public static string GetConfigData(string element)
        {
            string returnValue = "";
            // Looks next to this assembly first, then relative to the working directory; a missing
            // file, a missing key or an empty value gives an empty string.
            string filename = "eKasa.config";
            var assemblyFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);
            string configFile = "";
            if (File.Exists(assemblyFilePath))
                configFile = assemblyFilePath;
            else
                if (File.Exists(filename))
                    configFile = filename;
                else return string.Empty;

            ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = configFile;
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            KeyValueConfigurationElement valueElement = config.AppSettings.Settings[element];

            if (valueElement != null)
            {
                string Value = valueElement.Value;
                if (!String.IsNullOrEmpty(Value))
                {
                    returnValue = Value;
                }
            }
            return returnValue;
        }

        public static void LogMsg(string sKey, string sMsg)
        {
            // The log file is resolved against the working directory and is opened, appended to
            // and closed on each call.
            using (StreamWriter w = File.AppendText("sellafen.log"))
            {
                w.WriteLine("Dbg: " + sKey + ": " + sMsg);
                w.Flush();
            }
        }

    }
}
