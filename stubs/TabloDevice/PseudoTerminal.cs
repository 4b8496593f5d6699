// Заглушка табло: псевдотерминал, на котором стенд-ин табло отвечает вместо устройства.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TabloDevice {
  /// <summary>
  /// Ведущая сторона псевдотерминала; программа открывает его ведомую сторону (Path) как последовательный порт
  /// </summary>
  public class PseudoTerminal : IDisposable {
    const int O_RDWR = 2, O_NOCTTY = 0x100;
    const short POLLIN = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct PollFd {
      public int Fd;
      public short Events;
      public short Revents;
    }

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern int poll(ref PollFd fds, UIntPtr nfds, int timeout);
    [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, UIntPtr count);
    [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, UIntPtr count);
    [DllImport("libc")] static extern int close(int fd);

    readonly int master;

    /// <summary>
    /// Путь ведомой стороны, например /dev/pts/3
    /// </summary>
    public string Path { get; }

    public PseudoTerminal() {
      master = posix_openpt(O_RDWR | O_NOCTTY);
      if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
        throw new Exception("Не удалось открыть псевдотерминал, ошибка " + Marshal.GetLastPInvokeError());
      }
      Path = Marshal.PtrToStringAnsi(ptsname(master));
    }
    /// <summary>
    /// Читает то, что пришло за один раз, ожидая не дольше timeout мс
    /// </summary>
    /// <returns>Число прочитанных байт, 0 если ничего не пришло</returns>
    public int Read(byte[] buffer, int timeout) {
      PollFd p = new PollFd { Fd = master, Events = POLLIN };
      if (poll(ref p, 1, timeout) > 0) {
        int n = (int)read(master, buffer, (UIntPtr)buffer.Length);
        if (n > 0) {
          return n;
        }
        // Ведомую сторону никто не держит открытой: ждём, пока программа снова откроет порт.
        Thread.Sleep(timeout);
      }
      return 0;
    }
    /// <summary>
    /// Передаёт байты программе
    /// </summary>
    public void Write(byte[] data) {
      write(master, data, (UIntPtr)data.Length);
    }

    public void Dispose() {
      close(master);
    }
  }//class PseudoTerminal
}//namespace TabloDevice
