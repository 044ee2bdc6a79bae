/*
 * Builds query-string URLs for the chat controller and sends them through ApiClient, returning its
 * MethodResult or error as-is. Every call names the other user by id, and the rest comes from the
 * session that ApiClient's token identifies. Messages are fetched in pages by skip and take, with
 * an optional date filter for polling newer ones. The typing flag, read state, finishing a chat
 * and answering or polling video calls are separate calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Pelnelio.API;
using Pelnelio.Data.Paciente;
using Pelnelio.Models;

namespace Pelnelio.Services.Chat
{
    /// <summary>
    /// Chats and video calls between the signed-in user and another user; the server answers
    /// for the user of the session.
    /// </summary>
    public class ChatService : ServiceBase<ChatService>
    {
        /// <summary>
        /// Each URL below appends to this one with "&amp;", since it already opens the query with
        /// "?ActionName=".
        /// </summary>
        private static readonly string ChatController = "Chat/ChatController.php?ActionName=";
        /// <summary>
        /// The chat type is formatted into the URL as its enum name.
        /// </summary>
        private static readonly string GetPatientsForDoctorUrl = ChatController + "getPatientsForDoctor&chatType={0}";
        private static readonly string GetDoctorsForPatientUrl = ChatController + "getDoctorsForPatient&chatType={0}";
        /// <summary>
        /// The URL orders skip before take, while GetMessagesAsync takes take first; the Format
        /// call below maps them by name.
        /// </summary>
        private static readonly string GetMessagesUrl = ChatController + "getMessages&skip={0}&take={1}&userId={2}";
        private static readonly string SendMessageUrl = ChatController + "sendMessage";
        private static readonly string SetViewedMessagesUrl = ChatController + "setViewedMessages&userId={0}";
        private static readonly string IsUserWritingUrl = ChatController + "isUserWriting&userId={0}";
        /// <summary>
        /// Booleans format as "True" or "False"; for example writing true with user 5 gives
        /// "...setUserWriting&amp;writing=True&amp;userId=5".
        /// </summary>
        private static readonly string SetUserWritingUrl = ChatController + "setUserWriting&writing={0}&userId={1}";
        private static readonly string SetChatFinishedUrl = ChatController + "setChatFinished&pacienteId={0}&doctorId={1}&chatType={2}";
        private static readonly string AnswerVideocallUrl = ChatController + "answerVideocall&answer={0}";
        private static readonly string GetVideocallStatusUrl = ChatController + "getVideocallStatus";

        public Task<MethodResult<IList<PacienteEntity>>> GetPatientsForDoctorAsync(ChatType chatType) =>
            ApiClient.Instance.GetAsync<IList<PacienteEntity>>(string.Format(GetPatientsForDoctorUrl, chatType), false);

        public Task<MethodResult<IList<DoctorResultItem>>> GetDoctorsForPatientAsync(ChatType chatType) =>
            ApiClient.Instance.GetAsync<IList<DoctorResultItem>>(string.Format(GetDoctorsForPatientUrl, chatType), false);

        /// <summary>
        /// Oldest first; with afterDate, only the messages sent after it.
        /// </summary>
        public Task<MethodResult<IEnumerable<ChatMessageModel>>> GetMessagesAsync(int take, int skip, int otherUserId, DateTime? afterDate = null)
        {
            string url = string.Format(GetMessagesUrl, skip, take, otherUserId);
            if (afterDate != null)
                url += "&afterDate=" + HttpUtility.UrlEncode(ApiClient.Instance.FormatDateTime(afterDate.Value));
            return ApiClient.Instance.GetAsync<IEnumerable<ChatMessageModel>>(url, false);
        }

        /// <summary>
        /// The new message's Id, or 0 when it was not sent.
        /// </summary>
        public Task<MethodResult<int>> SendMessageAsync(ChatMessageModel message) =>
            ApiClient.Instance.PostAsync<int, ChatMessageModel>(SendMessageUrl, message);

        /// <summary>
        /// Returns only the error, or null on success; the body is not read.
        /// </summary>
        public Task<MethodResultException> SetViewedMessagesAsync(int otherUserId) =>
            ApiClient.Instance.GetAsync(string.Format(SetViewedMessagesUrl, otherUserId), false);

        public Task<MethodResult<bool>> IsUserWritingAsync(int otherUserId) =>
            ApiClient.Instance.GetAsync<bool>(string.Format(IsUserWritingUrl, otherUserId), false);

        public Task<MethodResultException> SetUserWritingAsync(bool writing, int otherUserId) =>
            ApiClient.Instance.GetAsync(string.Format(SetUserWritingUrl, writing, otherUserId), false);

        /// <summary>
        /// Names both parties and the chat type; patients may call this only for external chats,
        /// which PacienteHandler.CanFinishChat decides.
        /// </summary>
        public Task<MethodResult<bool>> SetChatFinishedAsync(int pacienteId, int doctorId, ChatType chatType) =>
            ApiClient.Instance.GetAsync<bool>(string.Format(SetChatFinishedUrl, pacienteId, doctorId, chatType), false);

        public Task<MethodResultException> AnswerVideocallAsync(bool answer) =>
            ApiClient.Instance.GetAsync(string.Format(AnswerVideocallUrl, answer), false);

        /// <summary>
        /// "LlamadaCerrada" or "Si" once the call is closed or answered; else "Pendiente".
        /// </summary>
        public Task<MethodResult<string>> GetVideocallStatusAsync() =>
            ApiClient.Instance.GetAsync<string>(GetVideocallStatusUrl, false);
    }
}
