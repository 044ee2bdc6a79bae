namespace Pelnelio.Models
{
    /// <summary>
    /// Four doctor document kinds with implicit values 0 to 3.
    /// </summary>
    public enum DoctorDocumentType
    {
        OfficialPhotoDoctor,
        OfficialIdentification,
        ProfessionalLicense,
        ProfessionalCertificate
    }
}
