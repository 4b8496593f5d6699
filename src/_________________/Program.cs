/*
 * Runs one configurator command against a board on a serial port and turns the outcome into an
 * exit code. Main checks how many arguments the command takes and parses its argument: a byte
 * address, a TarData file or a rate name. Only then does it open the port, wrap it in a Tablo and
 * hand off to Run. Run prints what the board returns, or for the write, remove, clear and speed
 * commands prints the OperationResult name and maps Ok to 0. Any exception, from the file, the
 * port or Tablo, is printed to stderr and gives 1.
 */
using System;
using System.IO;
using System.IO.Ports;
using Табло;

namespace ТаблоКонфигуратор {
  /// <summary>
  /// Запуск конфигуратора: ТаблоКонфигуратор PORT COMMAND [ARG]
  /// </summary>
  static class Program {
    const string usage = "Использование: ТаблоКонфигуратор PORT COMMAND [ARG]" +
      "\nКоманды: addrs | read ADDR | write FILE | remove ADDR | clear | speed RATE | version | prog";

    /// <summary>
    /// Открывает порт, выполняет одну команду и закрывает порт
    /// </summary>
    /// <returns>0 при успехе, иначе 1</returns>
    public static int Main(string[] args) {
      string cmd = args.Length > 1 ? args[1] : "";
      bool withArg = cmd == "read" || cmd == "write" || cmd == "remove" || cmd == "speed";
      bool noArg = cmd == "addrs" || cmd == "clear" || cmd == "version" || cmd == "prog";
      byte adr = 0;
      // && binds tighter than ||, so the command must have exactly 3 arguments if it takes one and
      // exactly 2 if not, and an unknown command fails both tests. TryParse is reached only once
      // the count has passed, so args[2] exists; "256" or "-1" is rejected.
      if (!(withArg && args.Length == 3 || noArg && args.Length == 2)
          || (cmd == "read" || cmd == "remove") && !byte.TryParse(args[2], out adr)) {
        Console.Error.WriteLine(usage);
        return 1;
      }
      try {
        TarData td = null;
        BoudRate rate = 0;
        if (cmd == "write") {
          using (TextReader tr = File.OpenText(args[2])) {
            td = (TarData)new Serializer().Read(tr, typeof(TarData));
          }
        } else if (cmd == "speed" && !Enum.TryParse("BR" + args[2], out rate)) {
          throw new Exception("Неизвестная скорость " + args[2]);
        }
        using (SerialPort port = new SerialPort(args[0]))
        using (Tablo tablo = new Tablo(port)) {
          port.Open();
          // Returning inside both using blocks disposes the Tablo first and then the port.
          return Run(tablo, cmd, adr, td, rate);
        }
      } catch (Exception ex) {
        Console.Error.WriteLine(ex.Message);
        return 1;
      }
    }
    /// <summary>
    /// Выполняет команду на открытом Табло
    /// </summary>
    static int Run(Tablo tablo, string cmd, byte adr, TarData td, BoudRate rate) {
      // Set only by the cases that break; every other case returns its own code.
      OperationResult or;
      switch (cmd) {
        case "addrs":
          foreach (byte a in tablo.GetAddrSets()) {
            Console.WriteLine(a);
          }
          return 0;
        case "read":
          TarData read = new TarData();
          read.Адрес = adr;
          foreach (Tarpoint pt in tablo.ReadTarTable(adr)) {
            // Each point gets the current time as its timestamp; only N and V come from the board.
            read.AddTarPoint(DateTime.Now, pt.N, pt.V);
          }
          new Serializer().Write(Console.Out, read);
          return 0;
        case "write":
          TarTable tt = new TarTable();
          foreach (ТарЗначение zn in td.ТарТаблица) {
            // Convert.ToUInt16 rounds a float to the nearest integer, so 100.4 becomes 100 and
            // 200.6 becomes 201. A negative value or one above 65535 throws, and Main reports it
            // with exit code 1.
            tt.Add(new Tarpoint(zn.N, Convert.ToUInt16(zn.V)));
          }
          or = tablo.WriteTarTable(td.Адрес, tt);
          break;
        case "remove":
          or = tablo.RemoveTarTable(adr);
          break;
        case "clear":
          or = tablo.RemoveAllTables();
          break;
        case "speed":
          or = tablo.SetBoudRate(rate);
          break;
        case "version":
          Console.WriteLine(tablo.GetVersion());
          return 0;
        // Main lets only "prog" reach this case.
        default://prog
          tablo.EnterProgMode();
          return 0;
      }
      // Prints "Ok" or "Error".
      Console.WriteLine(or);
      return or == OperationResult.Ok ? 0 : 1;
    }
  }//class Program
}//namespace ТаблоКонфигуратор
