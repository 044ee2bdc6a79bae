/*
 * Joins a patient's country, state or province, and city into one localized string using the
 * resource format pattern.
 */
using Pelnelio.Data.Paciente;
using Xamarin.Forms;
using Pelnelio.Languages;

namespace Pelnelio.Views.Helpers
{
    public static class PacienteHelper
    {
        public static string GetDetallesUbicacion(this PacienteEntity paciente)
        {
            return string.Format(ResValues.DetallesUbicacionPacienteFormat, paciente.Pais, paciente.EstadoProvinciaDepartamento, paciente.CiudadCapitalDelegacion);
        }
    }
}
