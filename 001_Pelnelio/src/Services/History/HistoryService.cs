/*
 * Reads and removes the user's history entries on the server. The element type of a history list
 * is only known at run time, so GetHistoryAsync builds an array type from it and calls ApiClient's
 * generic GetAsync by reflection. The response is then deserialized into that concrete type and
 * read back through reflection as IHistoryItem items, with the call's exception passed on. Removal
 * sends the item's own type and id.
 */
using Pelnelio.API;
using Pelnelio.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Pelnelio.Services.History
{
    public class HistoryService : ServiceBase<HistoryService>
    {
        private static readonly string HistoryController = "Historial/HistorialController.php?ActionName=";
        private static readonly string GetHistoryFormatUrl = HistoryController + "getHistory&historyType={0}&skip={1}&take={2}";
        private static readonly string RemoveHistoryFormatUrl = HistoryController + "removeHistory&historyType={0}&historyItemId={1}";

        public async Task<MethodResult<IEnumerable<IHistoryItem>>> GetHistoryAsync(HistoryType historyType, Type historyItemType, int skip, int take)
        {
            string url = string.Format(GetHistoryFormatUrl, historyType, skip, take);

            Type arrayType = historyItemType.MakeArrayType();

            Type methodResultType = typeof(MethodResult<>).MakeGenericType(arrayType);

            // Takes the first public generic GetAsync and invokes it with (url, false), so it
            // relies on that overload taking those two arguments.
            MethodInfo getAsyncMethod =
                typeof(ApiClient).GetMethods()
                .First(x => x.Name == "GetAsync" && x.IsGenericMethodDefinition)
                .MakeGenericMethod(arrayType);

            // Invoke returns the Task typed only as Task, so after awaiting, Result is read
            // through reflection, first from the task and then from the MethodResult inside it.
            Task task = (Task)getAsyncMethod.Invoke(ApiClient.Instance, new object[] { url, false });
            await task.ConfigureAwait(false);

            var resultProperty = task.GetType().GetProperty("Result");
            object taskResult = resultProperty.GetValue(task);

            var result = methodResultType.GetProperty("Result").GetValue(taskResult);
            var exception = (MethodResultException)methodResultType.GetProperty("Exception").GetValue(taskResult);

            // When Result is null, as IEnumerable gives null, so the method returns a null list
            // rather than an empty one; Cast is deferred and throws only while enumerating, if an
            // element isn't an IHistoryItem.
            IEnumerable<IHistoryItem> getHistoryResult = (result as IEnumerable)?.Cast<IHistoryItem>();

            return new MethodResult<IEnumerable<IHistoryItem>>(getHistoryResult)
            {
                Exception = exception
            };
        }

        public async Task<MethodResult<bool>> RemoveHistoryAsync(IHistoryItem historyItem)
        {
            string removeHistoryItemUrl = string.Format(RemoveHistoryFormatUrl, historyItem.Type, historyItem.Id);
            return await ApiClient.Instance.GetAsync<bool>(removeHistoryItemUrl, false);
        }
    }
}
