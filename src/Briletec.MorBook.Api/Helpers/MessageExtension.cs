/*
 * Adds shortcut methods to BaseController-derived controllers that build 200 OK results carrying
 * fixed Russian status texts for saves and deletes; isNew chooses between the added and updated
 * text.
 */
using Briletec.MorBook.Api.Controllers;
using Microsoft.AspNetCore.Mvc;

namespace Briletec.MorBook.Api.Helpers
{
    public static class MessageExtension
    {
        public static OkObjectResult SuccessSave<T>(
            this BaseController<T> baseController, bool isNew)
            where T : BaseController<T>
        {
            return new OkObjectResult((isNew ? "Добален" : "Обновлен") + "!");
        }

        public static OkObjectResult SuccessDelete<T>(this BaseController<T> baseController)
            where T : BaseController<T>
        {
            return new OkObjectResult("Роль успешно удалена!");
        }
    }
}
