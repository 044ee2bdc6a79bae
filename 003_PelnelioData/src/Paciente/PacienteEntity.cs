/*
 * Patient user adding phone, gender and an optional birth date; IsMale holds only when Genero is
 * exactly "Masculino".
 */
using Pelnelio.Data.Core;
using System;

namespace Pelnelio.Data.Paciente
{
    public class PacienteEntity : UserEntityBase, IDateOfBirth
    {

        public string Lada { get; set; }
        public string Telefono { get; set; }

        public string Genero { get; set; }
        public DateTime? FechaNacimiento { get; set; }

        public override bool IsMale() => Genero == "Masculino";
    }
}
