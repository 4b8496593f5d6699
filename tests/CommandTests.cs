/*
 * Each test runs Program.Main against a Board served on a pseudo-terminal, then checks the exit
 * code, the printed text and the board's state afterwards. StartBoard seeds the board with tables,
 * Run passes the board's path as PORT and captures the output, and TarFile writes an input file
 * for the write command; RuleTests reuses all three. Program output is taken by swapping the
 * process-wide Console writers, which is why parallel runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TabloDevice;
using Xunit;
using ТаблоКонфигуратор;

// Тесты подменяют Console.Out, поэтому идут по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ТаблоКонфигуратор.Tests {
  /// <summary>
  /// По одному тесту на каждую команду программы против заглушки табло
  /// </summary>
  public class CommandTests {
    /// <summary>
    /// Запускает заглушку табло с таблицами по адресам
    /// </summary>
    internal static Board StartBoard(params byte[] addrs) {
      Board board = new Board("2.5", TextWriter.Null);
      foreach (byte a in addrs) {
        // Each address gets the same two points, which the read test then expects back.
        board.Tables[a] = new List<(ushort N, ushort V)> { (10, 100), (20, 250) };
      }
      board.Start();
      return board;
    }
    /// <summary>
    /// Запускает программу и возвращает код выхода и всё, что она напечатала
    /// </summary>
    internal static (int code, string output) Run(Board board, params string[] args) {
      TextWriter oldOut = Console.Out, oldErr = Console.Error;
      StringWriter sw = new StringWriter();
      Console.SetOut(sw);
      // Stderr goes into the same writer, so usage and error messages also show up in output.
      Console.SetError(sw);
      try {
        int code = Program.Main(new[] { board.Path }.Concat(args).ToArray());
        return (code, sw.ToString());
      } finally {
        Console.SetOut(oldOut);
        Console.SetError(oldErr);
      }
    }
    /// <summary>
    /// Записывает файл TarData с точками "N - V" для адреса
    /// </summary>
    internal static string TarFile(byte adr, params string[] points) {
      string path = Path.GetTempFileName();
      // The file has an address line, a table header, and one row per point in the form "time - N
      // - V" ending in "л". For example, TarFile(9, "10 - 100.4") produces "Адрес: 9\nТарТаблица:
      // \n12:00 - 10 - 100.4л\n".
      File.WriteAllText(path, "Адрес: " + adr + "\nТарТаблица: \n12:00 - " + string.Join("л\n12:00 - ", points) + "л\n");
      return path;
    }

    [Fact]
    public void AddrsListsAddressesHoldingTables() {
      using Board board = StartBoard(7, 3);
      var (code, output) = Run(board, "addrs");
      Assert.Equal(0, code);
      // The board was started with 7 before 3, yet the output is "3\n7\n", because Tables is a
      // SortedDictionary and the board sends its keys in order.
      Assert.Equal("3\n7\n", output);
    }

    [Fact]
    public void ReadPrintsTableAsTarData() {
      using Board board = StartBoard(5);
      var (code, output) = Run(board, "read", "5");
      Assert.Equal(0, code);
      TarData td = (TarData)new Serializer().Read(new StringReader(output), typeof(TarData));
      Assert.Equal(5, td.Адрес);
      Assert.Equal(new[] { (10, 100f), (20, 250f) }, Array.ConvertAll(td.ТарТаблица, z => ((int)z.N, z.V)));
      // Address 6 has no table, so the board answers with no points, and the printed TarData has
      // an empty table.
      output = Run(board, "read", "6").output;
      Assert.Empty(((TarData)new Serializer().Read(new StringReader(output), typeof(TarData))).ТарТаблица);
    }

    [Fact]
    public void WriteSendsFileTableToItsAddress() {
      using Board board = StartBoard();
      var (code, _) = Run(board, "write", TarFile(9, "10 - 100.4", "20 - 200.6"));
      Assert.Equal(0, code);
      // 200.6 reads back as 201 because Run in Program rounds with Convert.ToUInt16.
      Assert.Equal(new List<(ushort, ushort)> { (10, 100), (20, 201) }, board.Tables[9]);
    }

    [Fact]
    public void RemoveDropsOneTable() {
      using Board board = StartBoard(3, 7);
      var (code, output) = Run(board, "remove", "3");
      Assert.Equal((0, "Ok\n"), (code, output));
      // Only the table at address 3 is gone; the table at 7 is kept.
      Assert.Equal(new byte[] { 7 }, board.Tables.Keys);
    }

    [Fact]
    public void ClearDropsAllTables() {
      using Board board = StartBoard(3, 7);
      Assert.Equal(0, Run(board, "clear").code);
      Assert.Empty(board.Tables);
    }

    [Fact]
    public void SpeedSendsRateCode() {
      using Board board = StartBoard();
      Assert.Equal(0, Run(board, "speed", "19200").code);
      // "19200" maps to BR19200, whose code is 3.
      Assert.Equal(3, board.Speed);
    }

    [Fact]
    public void VersionPrintsBoardVersion() {
      using Board board = StartBoard();
      Assert.Equal((0, "2.5\n"), Run(board, "version"));
    }

    [Fact]
    public void ProgPutsBoardIntoProgrammingMode() {
      using Board board = StartBoard();
      Assert.Equal(0, Run(board, "prog").code);
      // The board sets ProgMode on its own thread and never replies to this command, so the flag
      // can turn on after Main has returned; the test waits up to 2 s.
      SpinWait.SpinUntil(() => board.ProgMode, 2000);
      Assert.True(board.ProgMode);
    }
  }//class CommandTests
}//namespace ТаблоКонфигуратор.Tests
