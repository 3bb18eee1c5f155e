// Stand-in for the fiscal device library (sellafen.dll), which can't be had here: no device is
// driven. It holds only the members that the bridges call, and echoes each line as its reply.
namespace Easypos
{
    public class EasyDll
    {
        public string IV { get; private set; }

        // 0: the device is ready.
        public uint Init()
        {
            return 0;
        }

        // Keeps the line as the reply and answers its length.
        public uint LoadLine(string line)
        {
            IV = line;
            return (uint)line.Length;
        }
    }
}

namespace Sellafen
{
    public class EasyDll : Easypos.EasyDll
    {
    }
}
