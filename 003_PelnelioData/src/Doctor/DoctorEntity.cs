/*
 * Doctor user record holding credentials, subspecialties, memberships, office address, prices,
 * consultation options, weekday availability and coordinates. Most yes/no options are stored as
 * text and read through get-only boolean properties that compare against "Si" or "on". Those
 * get-only members, like FullName and Specialities, have no setter, so EntityBase.CopyFrom skips
 * them and copies only the underlying strings.
 */
using Pelnelio.Data.Core;
using System.Linq;

namespace Pelnelio.Data.Doctor
{
    public class DoctorEntity : UserEntityBase
    {
        /// <summary>
        /// Holds Specialities once it is built; it is a field, not a property, so CopyFrom never
        /// touches it.
        /// </summary>
        string _specialities;

        public string Prefijo { get; set; }

        public string FileName { get; set; }

        public string Imagen { get; set; }
        public string Tipo { get; set; }
        public string Especialidad { get; set; }
        public string Institucion { get; set; }
        public string Anio { get; set; }

        public string Cedula { get; set; }

        /// <summary>
        /// Any non-empty value other than "No" counts as verified, so "Si" and "Pendiente" both
        /// give true.
        /// </summary>
        public bool IsCedulaVerificada => !string.IsNullOrEmpty(CedulaVerificada) && CedulaVerificada != "No";

        /// <summary>
        /// Starts as "No", so a new doctor is unverified until this is set.
        /// </summary>
        public string CedulaVerificada { get; set; } = "No";

        public string ExperenciaDestacada { get; set; }

        // Sub Especialidades:
        public string NombreSubEspecialidad1 { get; set; }
        /// <summary>
        /// Only the Nombre subspecialty names feed Specialities; the institute fields do not.
        /// </summary>
        public string InstitutoSubEspecialidad1 { get; set; }
        public string NombreSubEspecialidad2 { get; set; }
        public string InstitutoSubEspecialidad2 { get; set; }
        public string NombreSubEspecialidad3 { get; set; }
        public string InstitutoSubEspecialidad3 { get; set; }
        public string NombreSubEspecialidad4 { get; set; }
        public string InstitutoSubEspecialidad4 { get; set; }
        public string NombreSubEspecialidad5 { get; set; }
        public string InstitutoSubEspecialidad5 { get; set; }
        public string NombreSubEspecialidad6 { get; set; }
        public string InstitutoSubEspecialidad6 { get; set; }

        // Academias/Sociedades/Clegios:
        public string AcademiasSociedadesColegios1 { get; set; }
        public string AcademiasSociedadesColegios2 { get; set; }
        public string AcademiasSociedadesColegios3 { get; set; }
        public string AcademiasSociedadesColegios4 { get; set; }
        public string AcademiasSociedadesColegios5 { get; set; }
        public string AcademiasSociedadesColegios6 { get; set; }

        // Reconocimientos/Publicaciones:
        public string ReconocimientosPublicaciones1 { get; set; }
        public string ReconocimientosPublicaciones2 { get; set; }
        public string ReconocimientosPublicaciones3 { get; set; }
        public string ReconocimientosPublicaciones4 { get; set; }
        public string ReconocimientosPublicaciones5 { get; set; }
        public string ReconocimientosPublicaciones6 { get; set; }

        public string Aseguradoras { get; set; }

        public string NombreConsultorio { get; set; }
        public string Telefono { get; set; }
        public string Calle { get; set; }
        public string NumeroExterior { get; set; }
        public string NumeroInterior { get; set; }
        public string ColoniaFraccionamiento { get; set; }

        public string Costo { get; set; }

        public string PrecioDeCita { get; set; }
        public string PrecioDeChat { get; set; }

        public string Divisa { get; set; }
        public double TiempoConsulta { get; set; }
        public string EnlaceVideoDePresentacion { get; set; }
        public string Cuenta_activada { get; set; }

        /// <summary>
        /// Matching is exact and case-sensitive: "Si" gives true, while "si", "Sí", empty or null
        /// give false; the same holds for the Acepta flags below.
        /// </summary>
        public bool CuentaActivada => Cuenta_activada == "Si";
        public string AdmiteChatExterno { get; set; }
        public bool AceptaChatExterno => AdmiteChatExterno == "Si";
        public string AdmiteCitaVirtual { get; set; }
        public bool AceptaCitaVirtual => AdmiteCitaVirtual == "Si";


        public string AdmiteCitaFisica { get; set; }
        public bool AceptaCitaFisica => AdmiteCitaFisica == "Si";

        public string AdmiteCitaFisicaConPayPal { get; set; }
        public bool AceptaCitaFisicaConPayPal => AdmiteCitaFisicaConPayPal == "Si";
        public string AceptaDivisaPayPal { get; set; }
        public bool IsAceptaDivisaPayPal => AceptaDivisaPayPal == "Si";

        public string At_Lunes { get; set; }
        /// <summary>
        /// Each weekday counts as available only when its text is exactly "on".
        /// </summary>
        public bool _At_Lunes => At_Lunes == "on";

        public string At_Martes { get; set; }
        public bool _At_Martes => At_Martes == "on";

        public string At_Miercoles { get; set; }
        public bool _At_Miercoles => At_Miercoles == "on";

        public string At_Jueves { get; set; }
        public bool _At_Jueves => At_Jueves == "on";

        public string At_Viernes { get; set; }
        public bool _At_Viernes => At_Viernes == "on";

        public string At_Sabado { get; set; }
        public bool _At_Sabado => At_Sabado == "on";

        public string At_Domingo { get; set; }
        public bool _At_Domingo => At_Domingo == "on";
        public int Opcion1 { get; set; }
        public int Opcion2 { get; set; }
        public System.DateTime? FechaRegistro { get; set; }   

        public string DescripcionAtencionMedica { get; set; }    

        /// <summary>
        /// Only an Opcion2 of exactly 1 selects the address as location; any other value gives
        /// false.
        /// </summary>
        public bool LocationByAddress => Opcion2 == 1;

        public double Longitud { get; set; }
        public double Latitud { get; set; }

        public double Altitud { get; set; }
        public double Exactitud { get; set; }

        /// <summary>
        /// Only the exact prefix "Dr." counts as male; "Dra.", "dr." or null give false.
        /// </summary>
        public override bool IsMale() => Prefijo == "Dr.";
        public int TitleSearch { get; set; }
        /// <summary>
        /// Prepends the prefix to the base name, e.g. "Dr." with "Juan", "Pérez", "López" gives
        /// "Dr. Juan Pérez López"; a null prefix leaves a leading space.
        /// </summary>
        public override string FullName => Prefijo + " " + base.FullName;
        public string Specialities
        {
            // Built on first read and cached: the non-empty Especialidad and subspecialty names
            // joined by ", ", e.g. "Cardiología", null, "Pediatría" gives "Cardiología,
            // Pediatría". With none set, the cached value is an empty string, and later edits to
            // these properties don't change it.
            get => _specialities ?? (_specialities = string.Join(", ", new[] { Especialidad, 
                NombreSubEspecialidad1, NombreSubEspecialidad2, NombreSubEspecialidad3, NombreSubEspecialidad4,
                NombreSubEspecialidad5, NombreSubEspecialidad6 }.Where(x => !string.IsNullOrEmpty(x))));
        }
    }
}
