// Part of the replacement web API: its data, kept in memory and seeded from seed.json; given a
// data file, loaded from it at start when it exists and written to it after each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelnelio.Data.Core;
using Pelnelio.Data.Doctor;
using Pelnelio.Data.Paciente;

namespace PelnelioApi
{
    public class Account
    {
        public string Password;
        [JsonIgnore] public UserEntityBase User;

        /// <summary>The user as the seed and the data file hold it: a doctor or a patient by its UserType.</summary>
        [JsonProperty("User")]
        private JObject StoredUser
        {
            get => JObject.FromObject(User);
            set => User = (int)value["UserType"] == 0 ? value.ToObject<DoctorEntity>() : (UserEntityBase)value.ToObject<PacienteEntity>();
        }
        public string FirebaseToken;
        public bool Absent = true;
        public bool PendingAppointments;
        /// <summary>UpToDate, Owes (latest services unpaid) or OverLimit (unpaid past the limit).</summary>
        public string PaymentState = "UpToDate";
        public JObject Rating = new JObject { ["ExactBalance"] = 0, ["VotesCount"] = 0 };
        public string TipoDeConsulta = "ChatAppointmentAnyoneType", TipoDeConsultaCitaVirtual = "ChatAppointmentAnyoneType";
        public string OneTimeLogin;
        public DateTime LastUpdate = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public Dictionary<string, Document> Documents = new Dictionary<string, Document>();
        public List<int> ConsultorioPhotos = new List<int>();
        public byte[] Photo;

        [JsonIgnore] public bool IsDoctor => User.UserType == UserType.Doctor;
        [JsonIgnore] public DoctorEntity Doctor => User as DoctorEntity;
    }

    public class Document
    {
        public int Status;
        public string FrontFile, BackFile;
        public int FrontStatus, BackStatus;
    }

    public class Message
    {
        public int Id, From, To;
        public string Text;
        public DateTime Date;
        public bool DeletedBySender, DeletedByRecipient;
    }

    public class Chat
    {
        public int Doctor, Paciente, ChatType;
        public string Status;
        public List<ChatLine> Messages = new List<ChatLine>();
    }

    public class ChatLine
    {
        public int Id, From;
        public string Message;
        public DateTime Date;
        public bool Viewed;
    }

    public class HistoryEntry
    {
        public int Id, User;
        public string Kind, Title, Description;
        public int? DoctorId, PacienteId;
        public DateTime Date;
        public bool AllowNewAppointment;
    }

    public class Call
    {
        public int Caller, Callee;
        /// <summary>Pendiente while it rings, Si once answered, LlamadaCerrada once closed.</summary>
        public string State = "Pendiente";
    }

    public class Pending
    {
        public int Account;
        public string Kind, Value;
    }

    public class Store
    {
        public JObject AppVersions;
        public JArray Languages, Countries, Cities, Specialties, TimeZones;
        public List<Account> Accounts = new List<Account>();
        public List<Message> Messages = new List<Message>();
        public List<Chat> Chats = new List<Chat>();
        public List<(int Doctor, int Paciente)> Appointments = new List<(int, int)>();
        public List<HistoryEntry> History = new List<HistoryEntry>();
        public List<Call> Calls = new List<Call>();
        public Dictionary<string, int> Sessions = new Dictionary<string, int>();
        public Dictionary<string, Pending> PendingTokens = new Dictionary<string, Pending>();
        [JsonIgnore] public Dictionary<(int, int), DateTime> Writing = new Dictionary<(int, int), DateTime>();
        /// <summary>The e-mails the API would have sent, newest last; each is printed too.</summary>
        public List<(string To, string Subject, string Body)> Outbox = new List<(string, string, string)>();
        [JsonProperty] private int _nextId = 1000;
        private string _dataPath, _saved;

        public int NextId() => ++_nextId;

        /// <summary>The data of the file when it exists, else of the seed; every later change is written to the file.</summary>
        public static Store Open(string seedPath, string dataPath)
        {
            var store = dataPath != null && File.Exists(dataPath)
                ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(dataPath), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace })
                : Load(seedPath);
            store._dataPath = dataPath;
            store.Save();
            return store;
        }

        /// <summary>Writes the data file when the data changed since the last write.</summary>
        public void Save()
        {
            if (_dataPath == null) return;
            var text = JsonConvert.SerializeObject(this);
            if (text == _saved) return;
            File.WriteAllText(_dataPath, text);
            _saved = text;
        }

        public static Store Load(string path)
        {
            var seed = JObject.Parse(File.ReadAllText(path));
            var store = new Store
            {
                AppVersions = (JObject)seed["AppVersions"],
                Languages = (JArray)seed["Languages"],
                Countries = (JArray)seed["Countries"],
                Cities = (JArray)seed["Cities"],
                Specialties = (JArray)seed["Specialties"],
                TimeZones = (JArray)seed["TimeZones"],
            };
            foreach (JObject item in seed["Accounts"])
            {
                var account = item.ToObject<Account>(JsonSerializer.Create(new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }));
                store.Accounts.Add(account);
            }
            foreach (var message in seed["Messages"])
                store.Messages.Add(new Message { Id = store.NextId(), From = (int)message["From"], To = (int)message["To"], Text = (string)message["Message"], Date = (DateTime)message["Date"] });
            foreach (var chat in seed["Chats"])
            {
                var entry = new Chat { Doctor = (int)chat["Doctor"], Paciente = (int)chat["Paciente"], ChatType = (int)chat["ChatType"], Status = (string)chat["Status"] };
                foreach (var line in chat["Messages"])
                    entry.Messages.Add(new ChatLine { Id = store.NextId(), From = (int)line["From"], Message = (string)line["Message"], Date = (DateTime)line["Date"], Viewed = true });
                store.Chats.Add(entry);
            }
            foreach (var appointment in seed["Appointments"]) store.Appointments.Add(((int)appointment["Doctor"], (int)appointment["Paciente"]));
            foreach (JObject entry in seed["History"])
            {
                var history = entry.ToObject<HistoryEntry>();
                history.Id = store.NextId();
                store.History.Add(history);
            }
            return store;
        }

        public Account Find(int id) => Accounts.FirstOrDefault(x => x.User.Id == id);

        public Account FindByEmail(string email, bool isDoctor) =>
            Accounts.FirstOrDefault(x => x.IsDoctor == isDoctor && string.Equals(x.User.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>The e-mail the API would send: printed on the console and kept in the outbox.</summary>
        public void SendEmail(string to, string subject, string body)
        {
            lock (Outbox) Outbox.Add((to, subject, body));
            Console.WriteLine($"e-mail to {to}: {subject}\n  {body}");
        }

        /// <summary>Sets a doctor's payment state: UpToDate, Owes or OverLimit.</summary>
        public void SetPaymentState(int doctorId, string state) => Find(doctorId).PaymentState = state;

        /// <summary>The specialty's key for its text in any language; null when unknown.</summary>
        public string SpecialtyKey(string text) =>
            Specialties.FirstOrDefault(x => (string)x["Es"] == text || (string)x["En"] == text || (string)x["Key"] == text)?["Key"]?.ToString();

        public JObject Country(int id) => Countries.Cast<JObject>().FirstOrDefault(x => (int)x["Key"] == id);
    }
}
