/*
 * Shared user record for doctors and patients, adding name, contact, login, location and status
 * fields to EntityBase's Id. UserType sets the role, each subclass supplies IsMale, and FullName
 * joins the name parts.
 */
using System;

namespace Pelnelio.Data.Core
{

    public enum UserType
    {
        Doctor = 0,
        Paciente = 1
    }

    public abstract class UserEntityBase : EntityBase
    {
        public abstract bool IsMale();
        public UserType UserType { get; set; }
        public string Folio { get; set; }
        public string GoogleID { get; set; }
        public string ImgGoogle { get; set; }
        public string Nombre { get; set; }
        public string ApellidoPaterno { get; set; }
        public string ApellidoMaterno { get; set; }
        public string Email { get; set; }
        public string EmailVerificado { get; set; }
        public string EmailPayPal { get; set; }
        public string EmailPayPalVerificado { get; set; }
        public string Contrasenia { get; set; }
        public string CodigoPostal { get; set; }
        public int Idioma { get; set; }
        public int Fk_Id_Pais { get; set; }
        public string Pais { get; set; }
        public string EstadoProvinciaDepartamento { get; set; }
        public int Fk_Id_EstadoProvinciaDepartamento { get; set; }
        public string CiudadCapitalDelegacion { get; set; }
        public string FotoUrl { get; set; }
        public string Rompio_Normas { get; set; }
        /// <summary>
        /// UserType defaults to 0, so a user whose type is never set reads as a doctor.
        /// </summary>
        public virtual bool IsDoctor() => UserType == UserType.Doctor;

        /// <summary>
        /// Null parts become empty, so Nombre "Ana" with both surnames null gives "Ana" followed by
        /// two spaces.
        /// </summary>
        public virtual string FullName => Nombre + " " + ApellidoPaterno + " " + ApellidoMaterno;

        /// <summary>
        /// Set to the creation time in UTC; CopyFrom overwrites it with the source's value.
        /// </summary>
        public virtual DateTime LastUpdate { get; set; } = DateTime.UtcNow;

        public int? Conexionstatus { get; set; }

        public int ChatCount { get; set; }

        public string StatusCita { get; set; }

        public string ConocimientoDePelnelio { get; set; }
    }
}
