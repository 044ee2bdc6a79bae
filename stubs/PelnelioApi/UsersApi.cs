// Part of the replacement web API: the patient and doctor controllers (accounts, sessions,
// passwords and e-mails by token, profiles, doctors' options, days, documents and payments).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Pelnelio.Data.Core;
using Pelnelio.Data.Doctor;
using Pelnelio.Data.Paciente;

namespace PelnelioApi
{
    public static class UsersApi
    {
        private static readonly string[] Days = { "Lunes", "Martes", "Miercoles", "Jueves", "Viernes", "Sabado", "Domingo" };
        private static readonly Dictionary<string, string> DocumentPrefixes = new Dictionary<string, string>
        {
            { "OfficialIdentification", "ImagenIdentificacionOficial" }, { "ProfessionalCertificate", "ImagenCertificadoProfesional" }, { "ProfessionalLicense", "ImagenCedulaProfesional" },
        };

        public static async Task<object> HandleAsync(Request request, string action, bool isDoctor)
        {
            var store = request.Store;
            switch (action)
            {
                case "login": return await LoginAsync(request, isDoctor);
                case "register": return await RegisterAsync(request, isDoctor);
                case "logout":
                    if (request.Token != null) store.Sessions.Remove(request.Token);
                    return true;
                case "forgotPassword":
                {
                    var account = store.FindByEmail(await request.BodyValueAsync("Identity"), isDoctor);
                    var newPassword = await request.BodyValueAsync("NewPassword");
                    CheckPassword(newPassword);
                    if (account != null) SendToken(store, account, "Password", newPassword, account.User.Email, "Recover your password");
                    return true;
                }
                case "updatePassword":
                {
                    var pending = TakeToken(store, request.Query("token"), "Password");
                    var account = store.Find(pending.Account);
                    if (!string.Equals(account.User.Email, request.Query("email"), StringComparison.OrdinalIgnoreCase)) throw new ApiError(400, "WRONG_EMAIL");
                    account.Password = pending.Value;
                    account.OneTimeLogin = "once-" + Guid.NewGuid().ToString("N");
                    return account.OneTimeLogin;
                }
            }
            var me = request.Session();
            if (me.IsDoctor != isDoctor && action != "getPaciente" && action != "getDoctor" && action != "getDoctorRating" && action != "getPatientsForDoctor" && action != "doctorsForPatient") throw new ApiError(403, "ACCESS_DENIED");
            switch (action)
            {
                case "getPaciente":
                case "getDoctor":
                    var user = store.Find(request.QueryInt("id"));
                    if (user == null || user.IsDoctor != isDoctor) throw new ApiError(404, "NOT_FOUND");
                    return UserJson(user);
                case "getPacienteForRefresh":
                case "getDoctorForRefresh": return UserJson(me);
                case "getDoctorRating": return store.Find(request.QueryInt("Id"))?.Rating ?? throw new ApiError(404, "NOT_FOUND");
                case "delete":
                    if (me.IsDoctor && me.PaymentState != "UpToDate") throw new ApiError(409, "PENDING_PAYMENT");
                    if (me.PendingAppointments) throw new ApiError(409, "APPOINTMENTS_PENDING");
                    store.Accounts.Remove(me);
                    foreach (var token in store.Sessions.Where(x => x.Value == me.User.Id).Select(x => x.Key).ToList()) store.Sessions.Remove(token);
                    return true;
                case "updateFirebaseToken":
                    me.FirebaseToken = request.Query("firebaseToken");
                    return true;
                case "setIsAbsent":
                    me.Absent = request.QueryBool("absent");
                    return true;
                case "update": return await UpdateAsync(request, me);
                case "changePhoto":
                    var photo = (await request.FormAsync()).Files.FirstOrDefault() ?? throw new ApiError(400, "ACCESS_DENIED");
                    using (var stream = new MemoryStream())
                    {
                        photo.CopyTo(stream);
                        me.Photo = stream.ToArray();
                    }
                    me.User.FotoUrl = "user" + me.User.Id + "-" + store.NextId();
                    return true;
                case "updateLanguage":
                    me.User.Idioma = int.Parse((await request.FormAsync())["Id_Language"]);
                    return true;
                case "requestUpdatePassword":
                    if ((await request.BodyValueAsync("OldPassword")) != me.Password) throw new ApiError(400, "BAD_TOKEN_VALIDATION_TYPE");
                    var password = await request.BodyValueAsync("NewPassword");
                    CheckPassword(password);
                    SendToken(store, me, "Password", password, me.User.Email, "Change your password");
                    return true;
                case "requestUpdateEmail": return await RequestUpdateEmailAsync(request, me);
                case "updateEmail":
                {
                    var token = request.Query("token");
                    if (token == null || !store.PendingTokens.TryGetValue(token, out var pending) || pending.Account != me.User.Id || !pending.Kind.EndsWith("Email")) throw new ApiError(400, "WRONG_EMAIL");
                    store.PendingTokens.Remove(token);
                    if (pending.Kind == "Email")
                    {
                        me.User.Email = pending.Value;
                        me.User.EmailVerificado = "Si";
                    }
                    else
                    {
                        me.User.EmailPayPal = pending.Value;
                        me.User.EmailPayPalVerificado = "Si";
                    }
                    return new { ValidationType = pending.Kind == "Email" ? 0 : 1, Email = pending.Value };
                }
                case "getPatientsForDoctor": return RelatedAccounts(store, me).Select(UserJson).ToList();
                case "doctorsForPatient":
                    var since = request.QueryBool("onlyLastMonth") ? DateTime.Now.AddMonths(-1) : DateTime.MinValue;
                    return RelatedAccounts(store, me, since).Select(x => ListsApi.DoctorResult(store, x)).ToList();
            }
            var doctor = me.Doctor;
            switch (action)
            {
                case "getMedicalCareDays": return Days.ToDictionary(x => "At_" + x, x => IsOn(typeof(DoctorEntity).GetProperty("At_" + x).GetValue(doctor) as string) ? "Si" : "No");
                case "updateMedicalCareDays":
                    var days = await request.BodyAsync();
                    foreach (var day in Days)
                        typeof(DoctorEntity).GetProperty("At_" + day).SetValue(doctor, IsOn(days.GetValue("At_" + day, StringComparison.OrdinalIgnoreCase)?.ToString()) ? "on" : "off");
                    return true;
                case "getChatOptions":
                    return new JObject
                    {
                        ["AdmiteCitaFisica"] = doctor.AdmiteCitaFisica, ["AdmiteChatExterno"] = doctor.AdmiteChatExterno, ["AdmiteCitaVirtual"] = doctor.AdmiteCitaVirtual,
                        ["AdmiteCitaFisicaConPayPal"] = doctor.AdmiteCitaFisicaConPayPal, ["PrecioDeCitaFisica"] = ToDecimal(doctor.Costo), ["PrecioDeChat"] = ToDecimal(doctor.PrecioDeChat),
                        ["PrecioDeCitaVirtual"] = ToDecimal(doctor.PrecioDeCita), ["TipoDeConsulta"] = me.TipoDeConsulta, ["TipoDeConsultaCitaVirtual"] = me.TipoDeConsultaCitaVirtual,
                    };
                case "updateChatOptions":
                    var options = await request.BodyAsync();
                    string Option(string name) => options.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString();
                    doctor.AdmiteCitaFisica = Option("AdmiteCitaFisica");
                    doctor.AdmiteChatExterno = Option("AdmiteChatExterno");
                    doctor.AdmiteCitaVirtual = Option("AdmiteCitaVirtual");
                    doctor.AdmiteCitaFisicaConPayPal = doctor.IsAceptaDivisaPayPal ? Option("AdmiteCitaFisicaConPayPal") : "No";
                    doctor.Costo = Option("PrecioDeCitaFisica");
                    doctor.PrecioDeChat = Option("PrecioDeChat");
                    doctor.PrecioDeCita = Option("PrecioDeCitaVirtual");
                    me.TipoDeConsulta = Option("TipoDeConsulta");
                    me.TipoDeConsultaCitaVirtual = Option("TipoDeConsultaCitaVirtual");
                    return true;
                case "paymentInformation": return new { me.PaymentState };
                case "checkPayment": return me.PaymentState == "UpToDate";
                case "servicePayment": return me.PaymentState != "UpToDate";
                case "refreshPaymentState": return me.PaymentState == "OverLimit" ? "REDIRECT_TO_DOCTOR_PAYMENT" : "OK";
                case "cancelPayment": return true;
                case "checkLicense": return Document(me, "ProfessionalLicense").FrontStatus == 3 || doctor.IsCedulaVerificada;
                case "updateAccountStatus":
                    var status = request.Query("status");
                    if (status == "Si" && !doctor.IsCedulaVerificada) throw new ApiError(403, "ACCESS_DENIED");
                    doctor.Cuenta_activada = status == "Si" ? "Si" : "No";
                    return true;
                case "getDocument":
                    var type = request.Query("documentType");
                    var document = Document(me, type);
                    var sides = new List<object> { new { DocumentSide = 0, Status = document.FrontStatus, FileName = document.FrontFile } };
                    if (type != "OfficialPhotoDoctor") sides.Add(new { DocumentSide = 1, Status = document.BackStatus, FileName = document.BackFile });
                    return sides;
                case "uploadDocument": return await UploadDocumentAsync(request, me);
                case "deleteDocument":
                {
                    var form = await request.FormAsync();
                    if (form["password"] != me.Password) throw new ApiError(403, "UNKNOWN_CREDENTIALS");
                    var document2 = Document(me, request.Query("documentType"));
                    var front = form["documentSide"] == "Front";
                    if ((front ? document2.FrontStatus : document2.BackStatus) == 3) throw new ApiError(409, "CANNOT_DELETE_APPROVED_DOCUMENTS");
                    if (front) { document2.FrontStatus = 0; document2.FrontFile = null; }
                    else { document2.BackStatus = 0; document2.BackFile = null; }
                    return true;
                }
                case "uploadConsultorioPhoto":
                    if (me.ConsultorioPhotos.Count >= 5) throw new ApiError(409, "MAX_PHOTO_UPLOAD");
                    me.ConsultorioPhotos.Add(store.NextId());
                    return true;
                case "deleteConsultorioPhoto": return me.ConsultorioPhotos.Remove(request.QueryInt("id"));
                case "getConsultorioPhotos": return me.ConsultorioPhotos.Select(x => new { Id = x }).ToList();
            }
            throw new ApiError(404, "NOT_FOUND");
        }

        /// <summary>The user as the app reads it, with the server's time of its last change.</summary>
        public static JObject UserJson(Account account)
        {
            var json = JObject.FromObject(account.User);
            json["LastUpdate"] = account.LastUpdate;
            return json;
        }

        private static bool IsOn(string value) => value != null && new[] { "on", "si", "true" }.Contains(value.ToLowerInvariant());

        private static decimal ToDecimal(string value) => decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0;

        /// <summary>At least 8 characters with an upper and a lower case letter, a digit and a symbol.</summary>
        private static void CheckPassword(string password)
        {
            if (password == null || password.Length < 8 || !Regex.IsMatch(password, "[A-Z]") || !Regex.IsMatch(password, "[a-z]") || !Regex.IsMatch(password, "[0-9]") || !Regex.IsMatch(password, "[^A-Za-z0-9]"))
                throw new ApiError(400, "BAD_PASSWORD");
        }

        private static void SendToken(Store store, Account account, string kind, string value, string to, string subject)
        {
            foreach (var old in store.PendingTokens.Where(x => x.Value.Account == account.User.Id && x.Value.Kind == kind).Select(x => x.Key).ToList()) store.PendingTokens.Remove(old);
            var token = new Random().Next(100000, 999999).ToString();
            store.PendingTokens[token] = new Pending { Account = account.User.Id, Kind = kind, Value = value };
            store.SendEmail(to, subject, $"Your Pelnelio validation token is {token}");
        }

        private static Pending TakeToken(Store store, string token, string kind)
        {
            if (token == null || !store.PendingTokens.TryGetValue(token, out var pending) || kind != null && pending.Kind != kind) throw new ApiError(400, "ACCESS_DENIED");
            store.PendingTokens.Remove(token);
            return pending;
        }

        private static async Task<object> LoginAsync(Request request, bool isDoctor)
        {
            var store = request.Store;
            var account = store.FindByEmail(await request.BodyValueAsync("Identity"), isDoctor);
            var password = await request.BodyValueAsync("Password");
            var raw = request.QueryBool("raw");
            if (account == null || (raw ? account.Password != password : account.OneTimeLogin == null || account.OneTimeLogin != password)) throw new ApiError(401, "UNKNOWN_CREDENTIALS");
            if (!raw) account.OneTimeLogin = null;
            account.FirebaseToken = request.Query("firebaseToken");
            var token = Guid.NewGuid().ToString("N");
            store.Sessions[token] = account.User.Id;
            var answer = new JObject
            {
                ["UserId"] = account.User.Id, ["UserType"] = (int)account.User.UserType, ["Token"] = token, ["Identity"] = account.User.Email, ["User"] = UserJson(account),
            };
            answer[isDoctor ? "Doctor" : "Paciente"] = new JObject { ["Cedula"] = (account.User as DoctorEntity)?.Cedula ?? account.User.Id.ToString() };
            return answer;
        }

        private static async Task<object> RegisterAsync(Request request, bool isDoctor)
        {
            var store = request.Store;
            var body = await request.BodyAsync();
            var user = isDoctor ? body.ToObject<DoctorEntity>() : (UserEntityBase)body.ToObject<PacienteEntity>();
            if (string.IsNullOrWhiteSpace(user.Email)) throw new ApiError(400, "BAD_EMAIL");
            if (store.Accounts.Any(x => string.Equals(x.User.Email, user.Email.Trim(), StringComparison.OrdinalIgnoreCase))) throw new ApiError(409, "EMAIL_ALREADY_TAKEN");
            CheckPassword(user.Contrasenia);
            var account = new Account { Password = user.Contrasenia, User = user, LastUpdate = DateTime.UtcNow };
            user.Id = store.NextId();
            user.UserType = isDoctor ? UserType.Doctor : UserType.Paciente;
            user.Email = user.Email.Trim();
            user.Contrasenia = null;
            user.EmailVerificado = "No";
            user.Rompio_Normas = "No";
            if (user is DoctorEntity registered) registered.FechaRegistro = DateTime.Now;
            if (user.Idioma == 0) user.Idioma = 1;
            if (user is DoctorEntity doctor)
            {
                doctor.CedulaVerificada = "No";
                doctor.Cuenta_activada = "No";
                doctor.EmailPayPalVerificado = "No";
                doctor.Especialidad = store.Specialties.FirstOrDefault(x => (string)x["Key"] == store.SpecialtyKey(doctor.Especialidad))?["Es"]?.ToString() ?? doctor.Especialidad;
            }
            store.Accounts.Add(account);
            store.SendEmail(user.Email, "Welcome to Pelnelio", "Your account is ready; verify your e-mail from the app.");
            return true;
        }

        private static async Task<object> UpdateAsync(Request request, Account me)
        {
            var store = request.Store;
            var body = await request.BodyAsync();
            var edited = me.IsDoctor ? body.ToObject<DoctorEntity>() : (UserEntityBase)body.ToObject<PacienteEntity>();
            if (edited is DoctorEntity doctor)
            {
                var movedCountry = doctor.Fk_Id_Pais != me.User.Fk_Id_Pais || doctor.Fk_Id_EstadoProvinciaDepartamento != me.User.Fk_Id_EstadoProvinciaDepartamento;
                if (movedCountry && doctor.Opcion1 != 1 && doctor.Opcion2 != 1) throw new ApiError(409, "CANNOT_CHANGE_LOCATION");
            }
            var kept = JObject.FromObject(me.User);
            var password = edited.Contrasenia;
            var protectedFields = new[] { "Id", "UserType", "Email", "EmailVerificado", "EmailPayPal", "EmailPayPalVerificado", "Rompio_Normas", "CedulaVerificada", "Cuenta_activada", "Contrasenia", "FotoUrl", "Idioma" };
            var merged = JObject.FromObject(edited);
            foreach (var field in protectedFields) merged[field] = kept[field];
            var country = store.Country(edited.Fk_Id_Pais);
            if (country != null)
            {
                merged["Pais"] = country["Es"];
                merged["EstadoProvinciaDepartamento"] = country["Regions"].FirstOrDefault(x => (int)x["Key"] == edited.Fk_Id_EstadoProvinciaDepartamento)?["Value"];
            }
            me.User = me.IsDoctor ? merged.ToObject<DoctorEntity>() : (UserEntityBase)merged.ToObject<PacienteEntity>();
            if (!string.IsNullOrEmpty(password)) me.Password = password;
            me.LastUpdate = DateTime.UtcNow;
            return UserJson(me);
        }

        private static async Task<object> RequestUpdateEmailAsync(Request request, Account me)
        {
            var store = request.Store;
            var newEmail = (await request.BodyValueAsync("NewEmail"))?.Trim();
            var password = await request.BodyValueAsync("Password");
            var emailType = await request.BodyValueAsync("EmailType");
            if (emailType != "1" && emailType != "2" && emailType != "Main" && emailType != "Paypal") throw new ApiError(400, "BAD_EMAIL_TYPE");
            var main = emailType == "1" || emailType == "Main";
            if (!string.IsNullOrEmpty(password) && password != me.Password) throw new ApiError(403, "UNKNOWN_CREDENTIALS");
            if (string.IsNullOrEmpty(newEmail) || !Regex.IsMatch(newEmail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new ApiError(400, "BAD_EMAIL");
            if (main && store.Accounts.Any(x => x != me && string.Equals(x.User.Email, newEmail, StringComparison.OrdinalIgnoreCase))) throw new ApiError(409, "EMAIL_ALREADY_TAKEN");
            if (!main && store.Accounts.Any(x => x != me && string.Equals(x.User.EmailPayPal, newEmail, StringComparison.OrdinalIgnoreCase))) throw new ApiError(409, "EXIST_EMAIL_PAYPAL");
            SendToken(store, me, main ? "Email" : "PayPalEmail", newEmail, newEmail, main ? "Verify your e-mail" : "Verify your PayPal e-mail");
            return true;
        }

        private static Document Document(Account account, string type)
        {
            if (!account.Documents.TryGetValue(type, out var document)) account.Documents[type] = document = new Document();
            return document;
        }

        private static async Task<object> UploadDocumentAsync(Request request, Account me)
        {
            var form = await request.FormAsync();
            if (form["password"] != me.Password) throw new ApiError(403, "UNKNOWN_CREDENTIALS");
            var type = request.Query("documentType");
            var prefix = DocumentPrefixes.TryGetValue(type, out var name) ? name : "ImagenCedulaProfesional";
            var document = Document(me, type);
            foreach (var file in form.Files)
            {
                var front = file.Name.Trim('"') == prefix + "1";
                if (!front && file.Name.Trim('"') != prefix + "2") continue;
                if (file.Length > 10 * 1024 * 1024) throw new ApiError(413, "MAX_DOCUMENT_FILE_SIZE");
                if (!new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".mp4" }.Contains(Path.GetExtension(file.FileName.Trim('"')).ToLowerInvariant())) throw new ApiError(415, "DOCUMENT_FILE_EXTENSION_NOT_ALLOWED");
                if ((front ? document.FrontStatus : document.BackStatus) != 0) throw new ApiError(409, front ? "FRONT_IMAGE_MUST_BE_DELETED" : "BACK_IMAGE_MUST_BE_DELETED");
                if (front) { document.FrontStatus = 1; document.FrontFile = file.FileName.Trim('"'); }
                else { document.BackStatus = 1; document.BackFile = file.FileName.Trim('"'); }
            }
            return true;
        }

        /// <summary>The other side's accounts this user has messages, chats or appointments with.</summary>
        public static IEnumerable<Account> RelatedAccounts(Store store, Account me, DateTime? since = null)
        {
            var ids = store.Messages.Where(x => (x.From == me.User.Id || x.To == me.User.Id) && x.Date >= (since ?? DateTime.MinValue)).SelectMany(x => new[] { x.From, x.To })
                .Concat(store.Chats.Where(x => x.Doctor == me.User.Id || x.Paciente == me.User.Id).SelectMany(x => new[] { x.Doctor, x.Paciente }))
                .Concat(store.Appointments.Where(x => x.Doctor == me.User.Id || x.Paciente == me.User.Id).SelectMany(x => new[] { x.Doctor, x.Paciente }));
            return ids.Distinct().Where(x => x != me.User.Id).Select(store.Find).Where(x => x != null && x.IsDoctor != me.IsDoctor).ToList();
        }
    }
}
