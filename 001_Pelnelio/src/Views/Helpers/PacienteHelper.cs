using Pelnelio.Data.Paciente;
using Xamarin.Forms;

namespace Pelnelio.Views.Helpers
{
    public static class PacienteHelper
    {
        public static string GetDetallesUbicacion(this PacienteEntity paciente)
        {
            // Format arguments are country, state and city, in that order.
            return string.Format(ResXFileCodeGenerator.ResValues.DetallesUbicacionPacienteFormat, paciente.Pais, paciente.EstadoProvinciaDepartamento, paciente.CiudadCapitalDelegacion);
        }
    }
}
