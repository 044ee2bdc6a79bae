/*
 * Lets Json.NET read a UserEntityBase as the right subclass: it loads the object, reads its
 * UserType without regard to case and populates a new PacienteEntity or DoctorEntity. Writing is
 * left to Json.NET's default handling.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelnelio.Data.Core;
using Pelnelio.Data.Doctor;
using Pelnelio.Data.Paciente;

namespace Pelnelio.Models
{
    /// <summary>
    /// Reads a UserEntityBase as a DoctorEntity or a PacienteEntity, chosen by its UserType.
    /// </summary>
    public class UserEntityBaseClassConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Json.NET never calls WriteJson and serializes users normally.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Exact type match: when Populate fills a subclass below, this converter does not apply
        /// again, so reading does not recurse.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(UserEntityBase);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            var json = JObject.Load(reader);
            // A missing UserType gives a DoctorEntity; any value other than Paciente also does.
            var userType = json.GetValue(nameof(UserEntityBase.UserType), StringComparison.OrdinalIgnoreCase)?.ToObject<UserType>() ?? UserType.Doctor;
            UserEntityBase user = userType == UserType.Paciente ? new PacienteEntity() : (UserEntityBase)new DoctorEntity();
            // Populating from a fresh reader over the loaded object fills the chosen instance with
            // every property, UserType included.
            serializer.Populate(json.CreateReader(), user);
            return user;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
