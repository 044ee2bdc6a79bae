namespace Pelnelio.Content
{
    /// <summary>
    /// Names of the app's bundled images and embedded files.
    /// </summary>
    public static class ContentReader
    {
        public const string PacienteDefaultImage = "avatar_paciente.png";
        public const string DoctorDefaultImage = "avatar_doctor.webp";

        /// <summary>
        /// The manifest resource name of a file embedded in the Content folder.
        /// </summary>
        public static string GetFilePath(string fileName) => typeof(ContentReader).Namespace + "." + fileName;
    }
}
