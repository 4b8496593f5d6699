namespace Табло {

  /// <summary>
  /// Скорости Табло; значение передаётся командой SetBoudRate одним байтом
  /// </summary>
  internal enum BoudRate : byte {
    BR2400   = 0,
    BR4800   = 1,
    BR9600   = 2,
    BR19200  = 3,
    BR38400  = 4,
    BR57600  = 5,
    BR115200 = 6,
  }//enum BoudRate
}//namespace Табло
