// Заглушка табло: стенд-ин устройства, отвечающий на протокол Tablo из своего состояния.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace TabloDevice {
  /// <summary>
  /// Стенд-ин табло: хранит таблицы по адресам, версию и код скорости и отвечает на пакеты через псевдотерминал
  /// </summary>
  public class Board : IDisposable {
    const byte START_BYTE = 0x24;

    readonly PseudoTerminal terminal = new PseudoTerminal();
    readonly TextWriter log;
    volatile bool stopped;
    Thread thread;

    /// <summary>
    /// Тарировочные таблицы: адрес → точки (N, V)
    /// </summary>
    public SortedDictionary<byte, List<(ushort N, ushort V)>> Tables { get; } = new SortedDictionary<byte, List<(ushort N, ushort V)>>();
    public string Version { get; }
    /// <summary>
    /// Код скорости 0..6
    /// </summary>
    public byte Speed { get; private set; } = 2;
    /// <summary>
    /// В режиме программирования табло больше не отвечает
    /// </summary>
    public volatile bool ProgMode;

    public string Path => terminal.Path;

    public Board(string version, TextWriter log) {
      Version = version;
      this.log = log;
    }

    public static void Main(string[] args) {
      Board board = new Board(args.Length > 0 ? args[0] : "1.0", Console.Out);
      Console.WriteLine(board.Path);
      board.Serve();
    }
    /// <summary>
    /// Запускает обслуживание в фоновом потоке
    /// </summary>
    public void Start() {
      thread = new Thread(Serve) { IsBackground = true };
      thread.Start();
    }
    /// <summary>
    /// Отвечает на пакеты, пока не вызван Dispose; каждый прочитанный кусок — один пакет
    /// </summary>
    public void Serve() {
      byte[] buf = new byte[256];
      while (!stopped) {
        int n = terminal.Read(buf, 50);
        if (n > 0 && !ProgMode) {
          byte[] reply = Answer(buf.Take(n).ToArray());
          if (reply != null) {
            terminal.Write(reply);
          }
        }
      }
    }
    /// <summary>
    /// Ответ на пакет или null, когда отвечать не нужно
    /// </summary>
    byte[] Answer(byte[] pkt) {
      if (pkt.Length < 3 || pkt[0] != START_BYTE || Crc(pkt) != 0) {
        return null;
      }
      byte cmd = pkt[1];
      byte[] data = pkt.Skip(2).Take(pkt.Length - 3).ToArray();
      List<byte> reply = new List<byte> { START_BYTE, cmd };
      List<(ushort N, ushort V)> points;
      bool ok;
      switch (cmd) {
        case 0x0B when data.Length == 1:
          if (Tables.TryGetValue(data[0], out points)) {
            foreach (var pt in points) {
              reply.AddRange(new[] { (byte)pt.N, (byte)(pt.N >> 8), (byte)pt.V, (byte)(pt.V >> 8) });
            }
          }
          break;
        case 0x0C when data.Length == 1:
          Tables.Remove(data[0]);
          reply.Add(0);
          break;
        case 0x0F when data.Length == 0:
          Tables.Clear();
          reply.Add(0);
          break;
        case 0x0D when data.Length == 5:
          ushort n = (ushort)(data[1] | data[2] << 8);
          ushort v = (ushort)(data[3] | data[4] << 8);
          if (!Tables.TryGetValue(data[0], out points)) {
            points = Tables[data[0]] = new List<(ushort N, ushort V)>();
          }
          ok = points.Count == 0 || n > points[points.Count - 1].N;
          if (ok) {
            points.Add((n, v));
          }
          reply.Add((byte)(ok ? 0 : 1));
          break;
        case 0x0E when data.Length == 0:
          reply.AddRange(Tables.Keys);
          break;
        case 0x10 when data.Length == 1:
          ok = data[0] <= 6;
          if (ok) {
            Speed = data[0];
          }
          reply.Add((byte)(ok ? 0 : 1));
          break;
        case 0x11 when data.Length == 0:
          ProgMode = true;
          log.WriteLine("0x11: режим программирования, табло больше не отвечает до перезапуска");
          return null;
        case 0x12 when data.Length == 0:
          reply.AddRange(Encoding.ASCII.GetBytes(Version));
          break;
        default:
          return null;
      }
      reply.Add(Crc(reply.ToArray()));
      byte[] answer = reply.ToArray();
      log.WriteLine("0x{0:X2}: {1} -> {2}", cmd, BitConverter.ToString(pkt), BitConverter.ToString(answer));
      return answer;
    }
    /// <summary>
    /// CRC-8 протокола (отражённый, полином 0x8C, начальное значение 0); для целого пакета равен 0
    /// </summary>
    public static byte Crc(byte[] block) {
      byte crc = 0;
      foreach (byte b in block) {
        crc ^= b;
        for (int i = 0; i < 8; i++) {
          crc = (byte)((crc & 1) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
        }
      }
      return crc;
    }

    public void Dispose() {
      stopped = true;
      thread?.Join();
      terminal.Dispose();
    }
  }//class Board
}//namespace TabloDevice
