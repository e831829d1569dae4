// Stand-in for the TMT noise device on its USB serial adapter: a pseudo-terminal whose other side is
// linked at the path given to the constructor (it must contain "COM"), answering the device protocol
// from a background thread. Values are 3 bytes, most significant first; a frame to the library is its
// header byte, the values and one trailing byte. What it was sent stays readable for tests, and a
// test can put a byte of its own on the line with Send.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stubs
{
    public class TmtDevice : IDisposable
    {
        public const int Hex7FFFFF = 0x7FFFFF;

        public readonly string LinkPath;
        public readonly int[] Identity = new int[11];
        public volatile int[] Spectrum = Enumerable.Repeat(Hex7FFFFF, 256).ToArray();
        public volatile int[] Config = new int[25];
        public volatile int[] Tone;  // Hz, level, ms
        public volatile bool FreGainLocked, AllLocked, MeterOn;

        private readonly int master, slave;
        private volatile bool disposed;

        public TmtDevice(string linkPath, params int[] identity)
        {
            for (int i = 9; i < 13; i++)
                Config[i] = Hex7FFFFF;
            identity.CopyTo(Identity, 0);
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal");
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // Kept open, so that the device's side stays up while the library closes its port.
            slave = open(slavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            LinkPath = linkPath;
            File.CreateSymbolicLink(linkPath, slavePath);
            new Thread(Answer) { IsBackground = true }.Start();
        }

        private void Answer()
        {
            int command;
            while ((command = ReadByte()) >= 0)
            {
                switch (command)
                {
                    case 0xF0: Send(0xF0, Spectrum); break;
                    case 0xF1: Send(0xF1, Config); break;
                    case 0xF2: Send(0xF2, Identity); break;
                    case 0xD0:
                        Send(0xD0);
                        if (ReadByte() == 0x19) Spectrum = ReadValues(256);
                        break;
                    case 0xD2:
                        Send(0xD2);
                        if (ReadByte() == 0x06) Config = ReadValues(25);
                        break;
                    case 0xE0: FreGainLocked = true; break;
                    case 0xEA: AllLocked = true; break;
                    case 0xC1: MeterOn = ReadByte() == 0x01; break;
                    case 0xC2:
                        if (ReadByte() == 0x03)
                        {
                            Tone = ReadValues(3);
                            Send(0xEE);
                        }
                        break;
                }
            }
        }

        private int ReadByte()
        {
            byte[] one = new byte[1];
            return !disposed && read(master, one, 1) == 1 ? one[0] : -1;
        }

        private int[] ReadValues(int count)
        {
            int[] values = new int[count];
            for (int i = 0; i < count; i++)
                values[i] = (ReadByte() << 16) | (ReadByte() << 8) | ReadByte();
            return values;
        }

        public void Send(byte header, int[] values = null)
        {
            byte[] frame = values == null ? new[] { header } : new byte[values.Length * 3 + 2];
            frame[0] = header;
            for (int i = 0; values != null && i < values.Length; i++)
            {
                frame[3 * i + 1] = (byte)(values[i] >> 16);
                frame[3 * i + 2] = (byte)(values[i] >> 8);
                frame[3 * i + 3] = (byte)values[i];
            }
            write(master, frame, frame.Length);
        }

        public void Dispose()
        {
            disposed = true;
            File.Delete(LinkPath);
            close(slave);
            close(master);
        }

        private const int O_RDWR = 2, O_NOCTTY = 0x100;
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern int close(int fd);
    }
}
