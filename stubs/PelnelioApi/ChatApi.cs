// Part of the replacement web API: chats (lists with unread counts and online state, messages,
// the writing state, finishing a chat) and the state of each user's video calls.
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelnelioApi
{
    /// <summary>
    /// Answers the chat actions for the signed-in user from the in-memory store, matching chats by
    /// that user's id through the Doctor and Paciente fields or IsBetween. A writing mark counts
    /// for five seconds in isUserWriting and is cleared when the writer sends a message. Video call
    /// state is read from the user's last call, and is LlamadaCerrada when there is none.
    /// </summary>
    public static class ChatApi
    {
        public static async Task<object> HandleAsync(Request request, string action)
        {
            var store = request.Store;
            var me = request.Session();
            var id = me.User.Id;
            var otherId = request.QueryInt("userId");
            var chatType = request.Query("chatType") == "CitaVirtual" || request.Query("chatType") == "1" ? 1 : 0;
            switch (action)
            {
                case "getPatientsForDoctor":
                case "getDoctorsForPatient":
                    return store.Chats.Where(x => (me.IsDoctor ? x.Doctor : x.Paciente) == id && x.ChatType == chatType).Select(chat =>
                    {
                        var other = store.Find(me.IsDoctor ? chat.Paciente : chat.Doctor);
                        var json = UsersApi.UserJson(other);
                        json["Conexionstatus"] = other.Absent || !store.Sessions.ContainsValue(other.User.Id) ? 0 : 1;
                        json["ChatCount"] = chat.Messages.Count(x => x.From == other.User.Id && !x.Viewed);
                        json["StatusCita"] = chat.Status;
                        return me.IsDoctor ? json : ListsApi.DoctorResult(store, other, json);
                    }).ToList();
                case "getMessages":
                    var after = DateTime.TryParse(request.Query("afterDate"), out var date) ? date : (DateTime?)null;
                    var lines = store.Chats.Where(x => IsBetween(x, id, otherId)).SelectMany(x => x.Messages.Select(line => (Chat: x, Line: line))).OrderBy(x => x.Line.Date).AsEnumerable();
                    lines = after != null ? lines.Where(x => x.Line.Date > after) : lines.Skip(request.QueryInt("skip")).Take(request.QueryInt("take"));
                    return lines.Select(x => new JObject
                    {
                        ["Id"] = x.Line.Id, ["Fk_Id_Doctor"] = x.Chat.Doctor, ["Fk_Id_Paciente"] = x.Chat.Paciente, ["Message"] = x.Line.Message, ["SenderType"] = x.Line.From == x.Chat.Doctor ? 0 : 1,
                        ["SendDate"] = x.Line.Date, ["RecipientStatus"] = x.Line.Viewed ? 1 : 0, ["ChatType"] = x.Chat.ChatType,
                    }).ToList();
                case "sendMessage":
                    var body = await request.BodyAsync();
                    int Field(string name) => (int?)body.GetValue(name, StringComparison.OrdinalIgnoreCase) ?? 0;
                    var chat = store.Chats.FirstOrDefault(x => x.Doctor == Field("Fk_Id_Doctor") && x.Paciente == Field("Fk_Id_Paciente") && x.ChatType == Field("ChatType") && IsBetween(x, id, me.IsDoctor ? x.Paciente : x.Doctor));
                    if (chat == null) return 0;
                    var line = new ChatLine { Id = store.NextId(), From = id, Message = body.GetValue("Message", StringComparison.OrdinalIgnoreCase)?.ToString(), Date = DateTime.Now };
                    chat.Messages.Add(line);
                    store.Writing.Remove((id, me.IsDoctor ? chat.Paciente : chat.Doctor));
                    return line.Id;
                case "setViewedMessages":
                    foreach (var seen in store.Chats.Where(x => IsBetween(x, id, otherId)).SelectMany(x => x.Messages).Where(x => x.From == otherId)) seen.Viewed = true;
                    return true;
                case "isUserWriting": return store.Writing.TryGetValue((otherId, id), out var since) && DateTime.UtcNow - since < TimeSpan.FromSeconds(5);
                case "setUserWriting":
                    if (request.QueryBool("writing")) store.Writing[(id, otherId)] = DateTime.UtcNow;
                    else store.Writing.Remove((id, otherId));
                    return true;
                case "setChatFinished":
                    var finished = store.Chats.FirstOrDefault(x => x.Paciente == request.QueryInt("pacienteId") && x.Doctor == request.QueryInt("doctorId") && IsBetween(x, id, me.IsDoctor ? x.Paciente : x.Doctor))
                        ?? throw new ApiError(404, "NOT_FOUND");
                    finished.Status = "Finalizado";
                    return true;
                case "answerVideocall":
                    var call = store.Calls.LastOrDefault(x => x.Caller == id || x.Callee == id);
                    if (call != null) call.State = request.QueryBool("answer") && call.Callee == id ? "Si" : "LlamadaCerrada";
                    return true;
                case "getVideocallStatus": return store.Calls.LastOrDefault(x => x.Caller == id || x.Callee == id)?.State ?? "LlamadaCerrada";
            }
            throw new ApiError(404, "NOT_FOUND");
        }

        private static bool IsBetween(Chat chat, int one, int other) => chat.Doctor == one && chat.Paciente == other || chat.Paciente == one && chat.Doctor == other;
    }
}
