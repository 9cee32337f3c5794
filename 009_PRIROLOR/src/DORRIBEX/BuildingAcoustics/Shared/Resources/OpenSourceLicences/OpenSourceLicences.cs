namespace DORRIBEX.BuildingAcoustics.Shared.Resources.OpenSourceLicences
{
    /// <summary>
    /// The open-source licences of the packages this build uses, as the About screen shows them
    /// (OpenSourceLicences.json beside this file, embedded under this class's full name + ".json").
    /// </summary>
    public static class OpenSourceLicences
    {
        public static string OpenSourceLicencesJson
        {
            get
            {
                using var stream = typeof(OpenSourceLicences).Assembly.GetManifestResourceStream(typeof(OpenSourceLicences).FullName + ".json");
                using var reader = new System.IO.StreamReader(stream);
                return reader.ReadToEnd();
            }
        }
    }
}
