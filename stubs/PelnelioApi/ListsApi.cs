// Part of the replacement web API: the lists (languages, countries, regions, specialties,
// cities, currencies, time zones), the core actions (app versions, support messages) and the
// searches for doctors and patients.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Pelnelio.Data.Doctor;

namespace PelnelioApi
{
    /// <summary>
    /// Answers the list actions from the store's seeded JSON, taking the En text when Idioma is 2
    /// and Es otherwise. Search leaves out accounts whose Rompio_Normas is Si, and for doctors
    /// requires CuentaActivada. MinPrice and MaxPrice are compared with the price text that the
    /// appointment type picks, and a doctor whose price does not parse is dropped. Results are
    /// ordered by user id and paged, ten to a page when take is missing or zero.
    /// </summary>
    public static class ListsApi
    {
        public static object Handle(Request request, string action)
        {
            var store = request.Store;
            var english = request.Query("Idioma") == "2";
            switch (action)
            {
                case "getIdCountry": return store.Countries.Select(x => new { Key = (int)x["Key"], Value = (string)x[english ? "En" : "Es"] }).ToList();
                case "languages": return store.Languages;
                case "countries":
                    return store.Countries.Select(x => new { Key = (int)x["Key"], Value = (string)x[english ? "En" : "Es"], Divisa = (string)x["Divisa"], AceptaDivisaPayPal = (bool)x["AceptaDivisaPayPal"] }).ToList();
                case "countryRegions": return store.Country(request.QueryInt("countryId"))?["Regions"] ?? new JArray();
                case "specialties": return store.Specialties.Select(x => new { Key = (string)x["Key"], Value = (string)x[english ? "En" : "Es"] }).ToList();
                case "cities": return store.Cities.Select(x => new { Key = (string)x, Value = (string)x }).ToList();
                case "countryCurrencies":
                    var country = store.Country(request.QueryInt("countryId"));
                    if (country == null) return new JArray();
                    return new[] { (string)country["Divisa"], "USD" }.Distinct().Select((x, i) => new { Key = i + 1, Value = x }).ToList();
                case "timezones": return store.TimeZones;
                case "getLastAppVersions": return store.AppVersions;
                case "sendSupportMessage":
                    // Nothing is sent from here: Store.SendEmail prints the message and keeps it
                    // in Outbox.
                    store.SendEmail("support@pelnelio.example", request.Query("subject"), $"{request.Query("message")} (from {request.Query("userFirstName")} {request.Query("userLastName1")} {request.Query("userLastName2")} <{request.Query("userEmail")}>)");
                    return true;
            }
            throw new ApiError(404, "NOT_FOUND");
        }

        public static async Task<object> SearchAsync(Request request, string action)
        {
            var store = request.Store;
            var me = request.Session();
            var model = await request.BodyAsync();
            string Text(string name) => model.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString();
            int Number(string name) => int.TryParse(Text(name), out var value) ? value : 0;
            bool Matches(string value, string filter) => string.IsNullOrWhiteSpace(filter) || (value ?? "").IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
            var region = Number("Region") != 0 ? Number("Region") : Number("CountryRegion");
            IEnumerable<Account> found = store.Accounts.Where(x => x.User.Rompio_Normas != "Si"
                && (Number("Country") == 0 || x.User.Fk_Id_Pais == Number("Country")) && (region == 0 || x.User.Fk_Id_EstadoProvinciaDepartamento == region)
                && (string.IsNullOrWhiteSpace(Text("City")) || string.Equals(x.User.CiudadCapitalDelegacion, Text("City"), StringComparison.OrdinalIgnoreCase))
                && Matches(x.User.Nombre, Text("FirstName")) && Matches(x.User.ApellidoPaterno, Text("LastName1")) && Matches(x.User.ApellidoMaterno, Text("LastName2")));
            if (action == "searchPaciente")
                found = found.Where(x => !x.IsDoctor);
            else
            {
                var appointmentType = Text("AppointmentType");
                var specialty = store.SpecialtyKey(Text("Speciality"));
                found = found.Where(x => x.IsDoctor && x.Doctor.CuentaActivada && (specialty == null || store.SpecialtyKey(x.Doctor.Especialidad) == specialty));
                if (Text("SearchMode") == "2" || Text("SearchMode") == "MyDoctors") found = found.Intersect(UsersApi.RelatedAccounts(store, me));
                Func<DoctorEntity, string> price = appointmentType == "2" ? x => x.PrecioDeCita : appointmentType == "3" ? x => x.PrecioDeChat : (Func<DoctorEntity, string>)(x => x.Costo);
                if (appointmentType == "1") found = found.Where(x => x.Doctor.AceptaCitaFisica);
                if (appointmentType == "2") found = found.Where(x => x.Doctor.AceptaCitaVirtual);
                if (appointmentType == "3") found = found.Where(x => x.Doctor.AceptaChatExterno);
                if (decimal.TryParse(Text("MinPrice"), out var min)) found = found.Where(x => decimal.TryParse(price(x.Doctor), out var value) && value >= min);
                if (decimal.TryParse(Text("MaxPrice"), out var max)) found = found.Where(x => decimal.TryParse(price(x.Doctor), out var value) && value <= max);
            }
            var page = found.OrderBy(x => x.User.Id).Skip(request.QueryInt("skip")).Take(request.QueryInt("take") > 0 ? request.QueryInt("take") : 10);
            return action == "searchPaciente" ? page.Select(UsersApi.UserJson).ToList<object>() : page.Select(x => DoctorResult(store, x)).ToList<object>();
        }

        /// <summary>A doctor as the search results show it: prices with the currency, rating, specialties.</summary>
        public static JObject DoctorResult(Store store, Account account, JObject doctorJson = null)
        {
            var doctor = account.Doctor;
            return new JObject
            {
                ["Doctor"] = doctorJson ?? UsersApi.UserJson(account), ["Specialties"] = doctor.Specialities, ["Rating"] = account.Rating, ["Email"] = doctor.Email,
                ["Price"] = $"{doctor.Costo} {doctor.Divisa}", ["VirtualPrice"] = $"{doctor.PrecioDeCita} {doctor.Divisa}", ["ExternalChatPrice"] = $"{doctor.PrecioDeChat} {doctor.Divisa}",
                ["VirtualPriceShort"] = $"{doctor.PrecioDeCita} {doctor.Divisa}", ["ExternalChatPriceShort"] = $"{doctor.PrecioDeChat} {doctor.Divisa}",
            };
        }
    }
}
