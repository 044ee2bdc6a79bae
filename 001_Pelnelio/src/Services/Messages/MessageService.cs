/*
 * Reads, sends and deletes messages, and asks the server whether a message-limit restriction
 * applies for a doctor. Reading, sending and deleting pick the doctor or patient endpoint from
 * whether the authenticated user IsDoctor, so they need a signed-in user. Paging and message type
 * travel in the query string, while a sent message travels in a POST body. Send and delete turn
 * the exception returned by ApiClient into a bool result that is true exactly when no exception
 * came back.
 */
using Pelnelio.API;
using Pelnelio.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

namespace Pelnelio.Services.Messages
{
    public class MessageService : ServiceBase<MessageService>
    {
        private static readonly string MessagesController = "Messages/MessagesController.php?ActionName=";
        /// <summary>
        /// Placeholders are skip, take, type, while GetMessagesAsync takes take before skip; its
        /// string.Format call passes them in the URL's order.
        /// </summary>
        private static readonly string GetPacienteMessagesUrl = MessagesController + "getPacienteMessages&skip={0}&take={1}&type={2}";
        private static readonly string GetDoctorMessagesUrl = MessagesController + "getDoctorMessages&skip={0}&take={1}&type={2}";
        private static readonly string CheckMessageLimitRestrictionUrl = MessagesController + "checkMessageLimitRestriction&doctorId={0}";
        private static readonly string SendPacienteMessageUrl = MessagesController + "sendPacienteMessage&isAnswer={0}";
        private static readonly string SendDoctorMessageUrl = MessagesController + "sendDoctorMessage&isAnswer={0}";
        private static readonly string DeletePacienteMessageUrl = MessagesController + "deletePacienteMessage&id={0}&type={1}";
        private static readonly string DeleteDoctorMessageUrl = MessagesController + "deleteDoctorMessage&id={0}&type={1}";

        public async Task<MethodResult<IEnumerable<MessageModel>>> GetMessagesAsync(int take, int skip, MessageType messageType, DateTime? afterDate = null)
        {
            string urlFormat = App.AuthenticatedUser.User.IsDoctor() ? GetDoctorMessagesUrl : GetPacienteMessagesUrl;
            string searchUrl = string.Format(urlFormat, skip, take, messageType);
            if (afterDate != null)
                searchUrl += "&afterDate=" + HttpUtility.UrlEncode(ApiClient.Instance.FormatDateTime(afterDate.Value));

            return await ApiClient.Instance.GetAsync<IEnumerable<MessageModel>>(searchUrl, false);
        }

        public async Task<MethodResult<bool>> SendMessageAsync(MessageModel message, bool isAnswer)
        {
            string url = App.AuthenticatedUser.User.IsDoctor() ? SendDoctorMessageUrl : SendPacienteMessageUrl;
            // This PostAsync overload is used only for its returned exception, which is null on
            // success; Result is set afterwards from it.
            MethodResult<bool> result = new MethodResult<bool>
            {
                Exception = await ApiClient.Instance.PostAsync<MessageModel>(string.Format(url, isAnswer), message)
            };
            result.Result = result.Exception == null;
            return result;
        }

        public async Task<MethodResult<bool>> DeleteMessageAsync(int id, MessageType messageType)
        {
            string url = App.AuthenticatedUser.User.IsDoctor() ? DeleteDoctorMessageUrl : DeletePacienteMessageUrl;
            // The non-generic GetAsync is used the same way, returning an exception or null rather
            // than data.
            MethodResult<bool> result = new MethodResult<bool>
            {
                Exception = await ApiClient.Instance.GetAsync(string.Format(url, id, messageType), false)
            };
            result.Result = result.Exception == null;
            return result;
        }

        /// <summary>
        /// Only doctorId goes to the server, and its bool answer is passed through unchanged.
        /// </summary>
        public async Task<MethodResult<bool>> CheckMessageLimitRestrictionAsync(int doctorId)
        {
            string url = string.Format(CheckMessageLimitRestrictionUrl, doctorId);
            return await ApiClient.Instance.GetAsync<bool>(url, false);
        }
    }
}
