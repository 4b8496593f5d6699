using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using TabloDevice;
using Xunit;
using Табло;

namespace ТаблоКонфигуратор.Tests {
  /// <summary>
  /// Правила, на которых держатся команды: проверки ответа, остановка записи, формат файла
  /// </summary>
  public class RuleTests {
    [Theory]
    [InlineData("", true, "Нет связи с Табло")]
    [InlineData("251232", true, "Неверный заголовок пакета")]
    [InlineData("241232", false, "Ошибка CRC")]
    [InlineData("240E32", true, "Неверный ответ")]
    public void TabloRejectsBadReplies(string reply, bool goodCrc, string message) {
      using PseudoTerminal pty = new PseudoTerminal();
      Task answer = Task.Factory.StartNew(() => {
        byte[] buf = new byte[64];
        for (int i = 0; i < 40 && pty.Read(buf, 50) == 0; i++) { }
        if (reply != "") {
          List<byte> r = Convert.FromHexString(reply).ToList();
          r.Add((byte)(Board.Crc(r.ToArray()) ^ (goodCrc ? 0 : 1)));
          pty.Write(r.ToArray());
        }
      }, TaskCreationOptions.LongRunning);
      using SerialPort port = new SerialPort(pty.Path);
      using Tablo tablo = new Tablo(port);
      port.Open();
      Exception ex = Assert.Throws<Exception>(() => tablo.GetVersion());
      answer.Wait();
      Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void WriteStopsAtFirstRejectedPointAndNextWriteReplacesTable() {
      using Board board = CommandTests.StartBoard();
      var (code, output) = CommandTests.Run(board, "write", CommandTests.TarFile(4, "10 - 1", "20 - 2", "15 - 3", "30 - 4"));
      Assert.Equal((1, "Error\n"), (code, output));
      Assert.Equal(new List<(ushort, ushort)> { (10, 1), (20, 2) }, board.Tables[4]);
      Assert.Equal(0, CommandTests.Run(board, "write", CommandTests.TarFile(4, "5 - 7")).code);
      Assert.Equal(new List<(ushort, ushort)> { (5, 7) }, board.Tables[4]);
    }

    [Fact]
    public void WriteStopsWhenOldTableIsNotRemoved() {
      using PseudoTerminal pty = new PseudoTerminal();
      Task answer = Task.Factory.StartNew(() => {
        byte[] buf = new byte[64];
        // Табло отклоняет удаление старой таблицы и принимает любую точку.
        foreach (byte[] r in new[] { new byte[] { 0x24, 0x0C, 1 }, new byte[] { 0x24, 0x0D, 0 } }) {
          int n = 0;
          for (int i = 0; i < 10 && (n = pty.Read(buf, 50)) == 0; i++) { }
          if (n > 0) {
            pty.Write(r.Append(Board.Crc(r)).ToArray());
          }
        }
      }, TaskCreationOptions.LongRunning);
      using SerialPort port = new SerialPort(pty.Path);
      using Tablo tablo = new Tablo(port);
      port.Open();
      Assert.Equal(OperationResult.Error, tablo.WriteTarTable(4, new TarTable { new Tarpoint(10, 1) }));
      answer.Wait();
    }

    [Theory]
    [InlineData(",", ".")]
    [InlineData(".", ",")]
    public void SerializerReadsVSavedUnderOtherDecimalSeparator(string saved, string read) {
      TarData td = new TarData();
      td.AddTarPoint(DateTime.Now, 10, 12.5f);
      StringWriter sw = new StringWriter();
      CultureInfo old = CultureInfo.CurrentCulture;
      try {
        CultureInfo.CurrentCulture = WithSeparator(saved);
        new Serializer().Write(sw, td);
        CultureInfo.CurrentCulture = WithSeparator(read);
        TarData back = (TarData)new Serializer().Read(new StringReader(sw.ToString()), typeof(TarData));
        Assert.Equal(12.5f, back.ТарТаблица.Single().V);
      } finally {
        CultureInfo.CurrentCulture = old;
      }
    }

    static CultureInfo WithSeparator(string separator) {
      CultureInfo c = (CultureInfo)CultureInfo.InvariantCulture.Clone();
      c.NumberFormat.NumberDecimalSeparator = separator;
      c.NumberFormat.NumberGroupSeparator = " ";
      return c;
    }

    [Theory]
    [InlineData("Адрес: 1\n")]
    [InlineData("Адрес: 1\nЦвет: красный\nТарТаблица: \n12:00 - 10 - 1л\n")]
    public void SerializerRefusesFileWithoutTableOrWithUnknownProperty(string text) {
      Exception ex = Assert.Throws<Exception>(() => new Serializer().Read(new StringReader(text), typeof(TarData)));
      Assert.Equal("fmtErr", ex.Message);
    }
  }//class RuleTests
}//namespace ТаблоКонфигуратор.Tests
