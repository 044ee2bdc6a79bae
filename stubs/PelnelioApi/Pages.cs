// Part of the replacement web API: the web pages the app opens (the test page, the video call,
// the official photo, and the payment pages, which stand in for the payment site and never
// report a completed payment) and the photo scripts (a blank image for a user with a photo key).
using System;
using System.Linq;

namespace PelnelioApi
{
    public static class Pages
    {
        private static readonly byte[] BlankImage = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgYGD4DwABBAEAwS2OUAAAAABJRU5ErkJggg==");

        public static object Handle(Request request, string path)
        {
            var store = request.Store;
            switch (path)
            {
                case "test.php": return new Html { Title = "Pelnelio", Body = "ok" };
                case "imagendoctor.php":
                case "imagenpaciente.php":
                    var key = request.Query("id") ?? request.Query("Id");
                    var owner = store.Accounts.FirstOrDefault(x => x.User.FotoUrl == key) ?? throw new ApiError(404, "NOT_FOUND");
                    return new Image { Data = owner.Photo ?? BlankImage };
                case "imagenhospital.php": return new Image { Data = BlankImage };
                case "VideoLlamada": return VideoCall(request);
                case "Tomar-Foto":
                {
                    // The site's own page: the doctor is named in the address, no session comes with it.
                    var me = store.Find(request.QueryInt("IdDoctor")) ?? throw new ApiError(404, "NOT_FOUND");
                    if (!me.Documents.TryGetValue("OfficialPhotoDoctor", out var document)) me.Documents["OfficialPhotoDoctor"] = document = new Document();
                    document.FrontStatus = 1;
                    document.FrontFile = "foto-oficial.jpg";
                    return new Html { Title = "Foto oficial", Body = "Your official photo was received and is under review." };
                }
                case "PagoPayPal": return new Html { Title = "Pago de servicios", Body = $"Services of doctor {request.Query("IdDoctor")}: pay with PayPal." };
                case "Pago": return new Html { Title = "Pago de cita", Body = $"Appointment with doctor {request.Query("IdDoctor")} ({request.Query("TipoPago")}): pay with PayPal." };
            }
            throw new ApiError(404, "NOT_FOUND");
        }

        /// <summary>
        /// The call page: the caller opening it rings the other user; the other user, having
        /// answered, joins the call.
        /// </summary>
        private static object VideoCall(Request request)
        {
            var store = request.Store;
            var me = request.Session();
            var other = me.IsDoctor ? request.QueryInt("IdPD") : request.QueryInt("IDDP");
            var call = store.Calls.LastOrDefault(x => x.Callee == me.User.Id && x.Caller == other && x.State != "LlamadaCerrada");
            if (call == null)
            {
                store.Calls.Add(call = new Call { Caller = me.User.Id, Callee = other });
                Console.WriteLine($"video call from {me.User.Id} to {other}: ringing");
            }
            return new Html { Title = "Videollamada", Body = call.State == "Si" ? "In call" : "Calling..." };
        }
    }
}
