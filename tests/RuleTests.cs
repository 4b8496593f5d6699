/*
 * Checks the rules the commands depend on. These are how Tablo rejects bad replies, how writing a
 * table stops on a rejection, and how Serializer reads and refuses files. The protocol tests talk
 * to a bare PseudoTerminal through AnswerFirstPacket, which sends one prepared reply to the first
 * packet it receives. The write tests use a Board through the CommandTests helpers.
 */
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
    /// <summary>
    /// The cases, in order: no reply at all; a start byte of 0x25 instead of 0x24; a correct header
    /// with a corrupted CRC; and a packet whose command byte 0x0E differs from 0x12, the code Board
    /// uses for version requests. Each must throw with the given message.
    /// </summary>
    [Theory]
    [InlineData("", true, "Нет связи с Табло")]
    [InlineData("251232", true, "Неверный заголовок пакета")]
    [InlineData("241232", false, "Ошибка CRC")]
    [InlineData("240E32", true, "Неверный ответ")]
    public void TabloRejectsBadReplies(string reply, bool goodCrc, string message) {
      byte[] r = Convert.FromHexString(reply);
      using PseudoTerminal pty = new PseudoTerminal();
      // The CRC is appended so that the whole packet checks to 0. XOR with 1 flips its low bit
      // when goodCrc is false. An empty reply gets no CRC, so nothing is written.
      Task answer = AnswerFirstPacket(pty, reply == "" ? r : r.Append((byte)(Board.Crc(r) ^ (goodCrc ? 0 : 1))).ToArray());
      using SerialPort port = new SerialPort(pty.Path);
      using Tablo tablo = new Tablo(port);
      port.Open();
      Exception ex = Assert.Throws<Exception>(() => tablo.GetVersion());
      // Waiting after the throw keeps the pseudo-terminal open until the responder thread
      // finishes.
      answer.Wait();
      Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void WriteStopsAtFirstRejectedPointAndNextWriteReplacesTable() {
      using Board board = CommandTests.StartBoard();
      // N must rise from point to point. 15 follows 20, so the board rejects it, the write stops
      // there and 30 is never sent. The program prints Error and exits with 1.
      var (code, output) = CommandTests.Run(board, "write", CommandTests.TarFile(4, "10 - 1", "20 - 2", "15 - 3", "30 - 4"));
      Assert.Equal((1, "Error\n"), (code, output));
      Assert.Equal(new List<(ushort, ushort)> { (10, 1), (20, 2) }, board.Tables[4]);
      // The new file for address 4 must replace the whole table, not add to the two points left
      // from the failed write.
      Assert.Equal(0, CommandTests.Run(board, "write", CommandTests.TarFile(4, "5 - 7")).code);
      Assert.Equal(new List<(ushort, ushort)> { (5, 7) }, board.Tables[4]);
    }

    [Fact]
    public void WriteStopsWhenOldTableIsNotRemoved() {
      using PseudoTerminal pty = new PseudoTerminal();
      // Табло отклоняет удаление старой таблицы; точка, посланная после этого, осталась бы без ответа.
      byte[] rejected = { 0x24, 0x0C, 1 };
      // A reply to the removal command 0x0C with status 1, which Board uses for a rejection, plus
      // a valid CRC.
      Task answer = AnswerFirstPacket(pty, rejected.Append(Board.Crc(rejected)).ToArray());
      using SerialPort port = new SerialPort(pty.Path);
      using Tablo tablo = new Tablo(port);
      port.Open();
      Assert.Equal(OperationResult.Error, tablo.WriteTarTable(4, new TarTable { new Tarpoint(10, 1) }));
      answer.Wait();
    }

    /// <summary>
    /// В своём потоке ждёт первый пакет программы (до 2 с) и отвечает на него reply; пустой reply — без ответа
    /// </summary>
    static Task AnswerFirstPacket(PseudoTerminal pty, byte[] reply) {
      // Свой поток, а не пул: занятый пул задержал бы ответ дольше ожидания Tablo.
      return Task.Factory.StartNew(() => {
        byte[] buf = new byte[64];
        // Up to 40 polls of 50 ms, about 2 s, stopping at the first packet. The reply is still
        // sent after a timeout.
        for (int i = 0; i < 40 && pty.Read(buf, 50) == 0; i++) { }
        if (reply.Length > 0) {
          pty.Write(reply);
        }
      }, TaskCreationOptions.LongRunning);
    }

    [Theory]
    [InlineData(",", ".")]
    [InlineData(".", ",")]
    public void SerializerReadsVSavedUnderOtherDecimalSeparator(string saved, string read) {
      TarData td = new TarData();
      // 12.5 has a fractional part, so the decimal separator actually appears in the saved file.
      td.AddTarPoint(DateTime.Now, 10, 12.5f);
      StringWriter sw = new StringWriter();
      CultureInfo old = CultureInfo.CurrentCulture;
      try {
        CultureInfo.CurrentCulture = WithSeparator(saved);
        new Serializer().Write(sw, td);
        CultureInfo.CurrentCulture = WithSeparator(read);
        TarData back = (TarData)new Serializer().Read(new StringReader(sw.ToString()), typeof(TarData));
        // The value must survive being saved with one separator and read back under the other.
        Assert.Equal(12.5f, back.ТарТаблица.Single().V);
      } finally {
        // CurrentCulture is global to the thread, so it is put back even if an assertion fails.
        CultureInfo.CurrentCulture = old;
      }
    }

    static CultureInfo WithSeparator(string separator) {
      CultureInfo c = (CultureInfo)CultureInfo.InvariantCulture.Clone();
      c.NumberFormat.NumberDecimalSeparator = separator;
      // The invariant group separator is ",", which would clash with a "," decimal separator, so a
      // space is used instead.
      c.NumberFormat.NumberGroupSeparator = " ";
      return c;
    }

    /// <summary>
    /// The first text has no table section, and the second has an unknown "Цвет" property; both
    /// must fail with "fmtErr".
    /// </summary>
    [Theory]
    [InlineData("Адрес: 1\n")]
    [InlineData("Адрес: 1\nЦвет: красный\nТарТаблица: \n12:00 - 10 - 1л\n")]
    public void SerializerRefusesFileWithoutTableOrWithUnknownProperty(string text) {
      Exception ex = Assert.Throws<Exception>(() => new Serializer().Read(new StringReader(text), typeof(TarData)));
      Assert.Equal("fmtErr", ex.Message);
    }
  }//class RuleTests
}//namespace ТаблоКонфигуратор.Tests
