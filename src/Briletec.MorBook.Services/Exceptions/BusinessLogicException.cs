using System;

namespace Briletec.MorBook.Services.Exceptions
{
    /// <summary>
    /// Ошибка бизнес-логики (сообщение показывается пользователю)
    /// </summary>
    public class BusinessLogicException : Exception
    {
        public BusinessLogicException(string message) : base(message) { }

        public BusinessLogicException(string message, Exception innerException) : base(message, innerException) { }
    }
}
