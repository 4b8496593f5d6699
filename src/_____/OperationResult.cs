namespace Табло {

  /// <summary>
  /// Результат выполнения команды Табло
  /// </summary>
  internal enum OperationResult {
    Ok,//!Команда выполнена
    Error,//!Команда отклонена или ответ не получен
  }//enum OperationResult
}//namespace Табло
