using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace Табло {

  /// <summary>
  /// Представляет соединения с Табличным индикатором
  /// </summary>
  internal class Tablo : IDisposable {

    /// <summary>
    /// Values are the command bytes on the wire. Each reply echoes its command byte first, so
    /// changing a value breaks reply matching.
    /// </summary>
    private enum CommandId : byte {
      Ping           = 0xA,//!Пинг
      GetTarTable    = 0xB,//!Получить таблицу
      RemoveTarTable = 0xC,//!Удалить таблицу 
      AddTarValue    = 0xD,//!Добавить значение в таблицу 
      GetAddrSet     = 0xE,//!Получить адреса индикаторов
      ClearAll       = 0xF,//!Удалить все таблицы
      SetBoudRate    = 0x10,//!Установить скорость
      Reprogram      = 0x11,//!Войти в режим программирования
      GetVersion     = 0x12,//!Получить версию ПО
    }//enum CommandId 
    /// <summary>
    /// Every packet is this byte, then the command, the payload, and a CRC-8 over all the bytes
    /// before it.
    /// </summary>
    private const byte START_BYTE = 0x24;

    /// <summary>
    /// This is also the fixed wait before a reply is read, so the whole reply must arrive within
    /// 156 ms.
    /// </summary>
    int readTimeOut = 156;
    int writeTimeOut = 156;

    Exception erCRC   = new Exception("Ошибка CRC");//! Ошибка CRC 0
    Exception erHead  = new Exception("Неверный заголовок пакета");//! Неверный заголовок пакета 1
    Exception erPort  = new Exception("Ошибка записи в порт");//! Ошибка записи в порт 2
    Exception erWrite = new Exception("Команда отклонена");//! Команда отклонена
    Exception erCmd   = new Exception("Неверный ответ");//! Ответ не соответствует команде
    Exception erFmt   = new Exception("Неверный формат ответа");//! Неверный формат пакета
    Exception erTime  = new Exception("Нет связи с Табло");//! Нет ответа от Табло\таймаут

    CommandId lastCmd;
    SerialPort port;

    /// <summary>
    /// Инициализирует новый объое Табло
    /// </summary>
    /// <param name="basePort">Порт подключения</param>
    public Tablo(SerialPort basePort) {
      // The port is not opened here and not closed on Dispose; the caller owns it.
      port = basePort;

      port.Handshake    = Handshake.None;
      port.ReadTimeout  = readTimeOut;
      port.WriteTimeout = writeTimeOut;
    }
    /// <summary>
    /// Получить адреса датчиков
    /// </summary>
    /// <returns>Массив адресов</returns>
    public byte[] GetAddrSets() {
      byte[] addrs = new byte[] { };
      byte[] cmd = null;
      Write(CommandId.GetAddrSet);

      // A reply needs the echoed command plus at least one address; otherwise an empty array is
      // returned.
      if (ReadAll(out cmd) > 1) {
        if (cmd[0] != (byte)CommandId.GetAddrSet) {
          throw erCmd;
        } else {
          addrs = new byte[cmd.Length - 1];
          if (cmd.Length > 1) {
            Array.Copy(cmd, 1, addrs, 0, addrs.Length);
          }
        }
      }
      return addrs;
    }
    /// <summary>
    /// Получить таблицу для адреса
    /// </summary>
    /// <param name="adr">Адрес</param>
    /// <returns>Таблица</returns>
    public TarTable ReadTarTable(byte adr) {
      TarTable tt = new TarTable();
      byte[] data;
      Write(CommandId.GetTarTable, new byte[1] { adr });
      if (ReadAll(out data) > 0) {

        if (data[0] != (byte)CommandId.GetTarTable) {
          throw erCmd;
        } else {
          //n[2],V[2]
          for (int i = 0; i < data.Length - 1; i += 4) {
            tt.Add(new Tarpoint((ushort)(data[i + 1] | data[i + 2] << 8), (ushort)(data[i + 3] | data[i + 4] << 8)));
          }
        }
      }
      return tt;
    }
    /// <summary>
    /// Записать таблицу для адреса
    /// </summary>
    /// <param name="adr">Адрес для записи</param>
    /// <param name="tarTable">Таблица</param>
    /// <returns>Возвращает OperationResult</returns>
    public OperationResult WriteTarTable(byte adr, TarTable tarTable) {
      OperationResult or;

      List<byte> data = new List<byte>();
      // The old table is cleared first, so the points below replace it instead of being appended;
      // if the device rejects that, nothing is written.
      Write(CommandId.RemoveTarTable, new byte[1] { adr });
      or = CheckStatus();
      if (or != OperationResult.Ok) {
        return or;
      }
      foreach (var pt in tarTable) {
        data.Clear();
        data.Add(adr);
        data.Add((byte)pt.N);
        data.Add((byte)(pt.N >> 8));
        data.Add((byte)pt.V);
        data.Add((byte)(pt.V >> 8));
        // One packet is sent per point: address, N low, N high, V low, V high.
        Write(CommandId.AddTarValue, data.ToArray());
        or = CheckStatus();
        // The first rejected point stops the write; points already added stay on the device.
        if (or != OperationResult.Ok) {
          return or;
        }
      }
      return or;
    }
    /// <summary>
    /// Удалить таблицу для адреса
    /// </summary>
    /// <param name="adr">Адрес</param>
    /// <returns>Возвращает OperationResult</returns>
    public OperationResult RemoveTarTable(byte adr) {
      Write(CommandId.RemoveTarTable, new byte[1] { adr });
      return CheckStatus();
    }
    /// <summary>
    /// Удаляет таблицы для всех адресов
    /// </summary>
    /// <returns>Возвращает OperationResult</returns>
    public OperationResult RemoveAllTables() {
      Write(CommandId.ClearAll);
      return CheckStatus();
    }
    /// <summary>
    /// Задаёт скорость
    /// </summary>
    /// <param name="boudrate"></param>
    /// <returns>Возвращает OperationResult</returns>
    public OperationResult SetBoudRate(BoudRate boudrate) {
      // The enum value is sent as one byte; the port's own speed is not changed here.
      Write(CommandId.SetBoudRate, new byte[1] { (byte)boudrate});
      return CheckStatus();

    }
    /// <summary>
    /// Получить версию ПО
    /// </summary>
    public string GetVersion() {
      byte[] ver = new byte[] { };
      byte[] cmd = null;
      Write(CommandId.GetVersion);

      if (ReadAll(out cmd) > 1) {
        if (cmd[0] != (byte)CommandId.GetVersion) {
          throw erCmd;
        } else {
          ver = new byte[cmd.Length - 1];
          if (cmd.Length > 1) {
            Array.Copy(cmd, 1, ver, 0, ver.Length);
          }
        }
      }
      // The payload after the command byte is read as ASCII text.
      return Encoding.ASCII.GetString(ver);
    }
    /// <summary>
    /// Попытаться перейти в режим программирования
    /// </summary>
    public void EnterProgMode() {
      // No reply is read for this command.
      Write(CommandId.Reprogram);
    }
    /// <summary>
    /// Записывает пакет
    /// </summary>
    /// <param name="cmd">Идентификатор команды</param>
    private void Write(CommandId cmd) {
      Write(cmd,new byte[] { });
    }
    /// <summary>
    /// Записывает пакет с данными
    /// </summary>
    /// <param name="cmd">Идентификатор команды</param>
    /// <param name="data">Данные</param>
    private void Write(CommandId cmd, byte[] data) {
      byte[] pkt = new byte[data.Length + 3];
      pkt[0] = START_BYTE;
      pkt[1] = (byte)cmd;
      data.CopyTo(pkt, 2);
      pkt[pkt.Length - 1] = GetCRC(pkt, pkt.Length - 1);

      try {
        // Stale input is dropped so the next read sees only the reply to this packet.
        ClearStream();
        port.Write(pkt, 0, pkt.Length);
      } catch (Exception ex) {
        throw new Exception(erPort.Message, ex);
      }
      // This is set only after a successful write; CheckStatus matches the reply against it.
      lastCmd = cmd;
    }
    /// <summary>
    /// Читает пакет проверяя выполнение команды
    /// </summary>
    /// <returns>OperationResult возвращает результат выполнения команды</returns>
    private OperationResult CheckStatus() {
      OperationResult or = OperationResult.Error;
      byte[] cmd = null;

      if (ReadAll(out cmd) > 1) {
        // A status reply is the command echo and then a status byte, where 0 means success.
        // Timeout, header and CRC errors from ReadAll are thrown, not returned as Error.
        if ((cmd[0] == (byte)lastCmd) && cmd[1] == 0) {
          or = OperationResult.Ok;
        }
      }
      return or;
    }
    /// <summary>
    /// Читает пакет проверяя хелдеры
    /// </summary>
    /// <param name="buff">полученные данные</param>
    /// <returns>Длина полученного пакета -2 (без заголовка и crc)</returns>
    private int ReadAll(out byte[] buff) {
      buff = new byte[] { };
      byte[] tmpBuff = new byte[] { };

      // No length field is parsed. After the wait, whatever is buffered is taken as one reply.
      Thread.Sleep(readTimeOut);
      if (port.BytesToRead > 0) {
        tmpBuff = new byte[port.BytesToRead];
        port.Read(tmpBuff, 0, tmpBuff.Length);
      }

      if (tmpBuff.Length == 0) {
        throw erTime;
      }

      if (tmpBuff[0] != START_BYTE) {
        ClearStream();
        throw erHead;
      }

      // Running this CRC over a packet that includes its own CRC byte gives 0 when the packet is
      // intact.
      if (GetCRC(tmpBuff, tmpBuff.Length) != 0) {
        throw erCRC;
      }

      if (tmpBuff.Length > 1) {
        // The start byte and trailing CRC are dropped, leaving the command byte plus the payload.
        buff = new byte[tmpBuff.Length - 2];
        Array.Copy(tmpBuff, 1, buff, 0, tmpBuff.Length - 2);
      }

      return buff.Length;
    }
    /// <summary>
    /// Вычищает входной порт
    /// </summary>
    private void ClearStream() {
      port.ReadExisting();
    }
    /// <summary>
    /// Возвращает CRC
    /// </summary>
    /// <param name="pcBlock">Блок данных</param>
    /// <param name="len">Длина массива нужно передавать количество элементов для проверки (кроме CRC)</param>
    private byte GetCRC(byte[] pcBlock, int len) {
      byte crc = 0;
      byte i;
      byte next;
      int j = 0;
      while (len-- > 0) {
        next = pcBlock[j++];
        crc ^= next;
        for (i = 0; i < 8; i++) {
          if ((crc & 0x01) > 0) {
            // This is a reflected CRC-8 with polynomial 0x8C, initial value 0 and no final XOR.
            crc = (byte)((crc >> 1) ^ 0x8C);
          } else {
            crc >>= 1; 
          }
        }
      }

      return crc;
    }

#region IDisposable Reference
    // Flag: Has Dispose already been called?
    bool disposed = false;

    // Public implementation of Dispose pattern callable by consumers.
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    // Protected implementation of Dispose pattern.
    protected virtual void Dispose(bool disposing) {
      if (disposed)
        return;

      if (disposing) {
        // Free any other managed objects here.
        port = null;
      }
      disposed = true;
    }

    ~Tablo() {
      Dispose(false);
    }
#endregion
  }//class Tablo
}//namespace Табло
