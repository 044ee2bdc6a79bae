using System;
using Pelnelio.Models;

namespace Pelnelio.Services.Appointment
{
    public class AppointmentService : ServiceBase<AppointmentService>
    {
        public const string ProductionPaymentSite = "https://www.medbooking.example/";

        /// <summary>
        /// The payment site's page for paying a doctor; the site comes from the setting
        /// PELNELIO_PAYMENT_URL.
        /// </summary>
        public string GetPaymentUrl(int doctorId, int pacienteId, PaymentType paymentType)
        {
            var site = Environment.GetEnvironmentVariable("PELNELIO_PAYMENT_URL");
            if (string.IsNullOrEmpty(site)) site = ProductionPaymentSite;
            return site.TrimEnd('/') + "/Pago?IdDoctor=" + doctorId + "&IdPaciente=" + pacienteId + "&TipoPago=" + paymentType;
        }
    }
}
