namespace ValteMex.Diagnostics.Extensions.Util
{
    public static class FileExtensionSettings
    {
        /// <summary>
        /// Definition files of the machine engine's task groups.
        /// </summary>
        public const string MachineDefinitionsFilePattern = "*.MachineTasks.xml";
    }
}
