// Part of the replacement web API: the inbox (messages between patients and doctors, with the
// limits on messages without an appointment) and the history of each user.
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelnelioApi
{
    /// <summary>
    /// Serves the inbox and history actions for the signed-in user from the in-memory store,
    /// listing newest first and paging by skip and take. Deleting only sets a flag for one side, so
    /// the message stays stored and still counts in LimitError. A patient's send is refused with
    /// 403 and LimitError's key, for example when writing to a third doctor without an appointment
    /// after writing to two, while a doctor's send is never limited.
    /// </summary>
    public static class InboxApi
    {
        public static async Task<object> HandleAsync(Request request, string action)
        {
            var store = request.Store;
            var me = request.Session();
            var id = me.User.Id;
            switch (action)
            {
                case "getPacienteMessages":
                case "getDoctorMessages":
                    var sent = request.Query("type") == "Sent";
                    var after = DateTime.TryParse(request.Query("afterDate"), out var date) ? date : DateTime.MinValue;
                    return store.Messages.Where(x => sent ? x.From == id && !x.DeletedBySender : x.To == id && !x.DeletedByRecipient).Where(x => x.Date > after)
                        .OrderByDescending(x => x.Date).Skip(request.QueryInt("skip")).Take(request.QueryInt("take")).Select(x => MessageJson(store, x, id)).ToList();
                case "checkMessageLimitRestriction": return LimitError(store, id, request.QueryInt("doctorId")) != null;
                case "sendPacienteMessage":
                case "sendDoctorMessage":
                    var body = await request.BodyAsync();
                    int Field(string name) => (int?)body.GetValue(name, StringComparison.OrdinalIgnoreCase) ?? 0;
                    var other = me.IsDoctor ? Field("Fk_Id_Paciente") : Field("Fk_Id_Doctor");
                    if (store.Find(other) == null || store.Find(other).IsDoctor == me.IsDoctor) throw new ApiError(404, "NOT_FOUND");
                    if (!me.IsDoctor && LimitError(store, id, other) is string limit) throw new ApiError(403, limit);
                    store.Messages.Add(new Message { Id = store.NextId(), From = id, To = other, Text = body.GetValue("Message", StringComparison.OrdinalIgnoreCase)?.ToString(), Date = DateTime.Now });
                    return true;
                case "deletePacienteMessage":
                case "deleteDoctorMessage":
                    var message = store.Messages.FirstOrDefault(x => x.Id == request.QueryInt("id") && (x.From == id || x.To == id)) ?? throw new ApiError(404, "NOT_FOUND");
                    if (request.Query("type") == "Sent") message.DeletedBySender = true;
                    else message.DeletedByRecipient = true;
                    return true;
                case "getHistory":
                    return store.History.Where(x => x.User == id && x.Kind == request.Query("historyType")).OrderByDescending(x => x.Date)
                        .Skip(request.QueryInt("skip")).Take(request.QueryInt("take")).ToList();
                case "removeHistory":
                    return store.History.RemoveAll(x => x.User == id && x.Id == request.QueryInt("historyItemId")) > 0;
            }
            throw new ApiError(404, "NOT_FOUND");
        }

        /// <summary>
        /// Without an appointment a patient may write one message to a doctor, and to two doctors
        /// at most: the key of the refusal, or null.
        /// </summary>
        private static string LimitError(Store store, int pacienteId, int doctorId)
        {
            if (store.Appointments.Contains((doctorId, pacienteId))) return null;
            var written = store.Messages.Where(x => x.From == pacienteId).Select(x => x.To).Distinct().ToList();
            if (written.Contains(doctorId)) return "TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES_TO_DOCTORS";
            return written.Count(x => !store.Appointments.Contains((x, pacienteId))) >= 2 ? "TAKE_A_APPOINTMENT_FOR_MORE_MESSAGES" : null;
        }

        private static JObject MessageJson(Store store, Message message, int reader)
        {
            var from = store.Find(message.From);
            var to = store.Find(message.To);
            var doctor = from?.IsDoctor == true ? from : to;
            var paciente = from?.IsDoctor == true ? to : from;
            // The names stand the other way round, as NewMessagePage reads them: Recipient names the
            // writer of a received message, Sender the addressee of a sent one, the other side both times.
            return new JObject
            {
                ["Id"] = message.Id, ["Type"] = message.From == reader ? 0 : 1, ["Message"] = message.Text, ["Sender"] = to?.User.FullName?.Trim(), ["Recipient"] = from?.User.FullName?.Trim(),
                ["Email"] = from?.User.Email, ["Date"] = message.Date, ["Fk_Id_Doctor"] = doctor?.User.Id ?? 0, ["Fk_Id_Paciente"] = paciente?.User.Id ?? 0,
                ["CuentaActivada"] = doctor?.Doctor.CuentaActivada ?? false,
                ["AllowNewAppointment"] = doctor != null && doctor.Doctor.CuentaActivada && (doctor.Doctor.AceptaCitaFisica || doctor.Doctor.AceptaCitaVirtual || doctor.Doctor.AceptaChatExterno),
            };
        }
    }
}
