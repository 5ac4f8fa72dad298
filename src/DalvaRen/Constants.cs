/*
 * Holds the fixed strings the program shares: the folder for installer files, names for the major
 * product areas, Web release channels, service components and InVision or InFront actions, plus
 * short name prefixes for four service kinds. Every value is a compile-time constant, so the class
 * has no state and needs no setup.
 */
namespace DalvaRen
{
    public static class Constants
    {
        /// <summary>
        /// The trailing backslash lets a file name be appended directly; being relative, it
        /// resolves against the current working directory.
        /// </summary>
        public const string SAVE_FOLDER = @"InstallFiles\";

        // Majors
        public const string Flow = "Flow";
        public const string Services = "Services";
        public const string Web = "Web";
        public const string InVision = "InVision";
        public const string InFront = "InFront";

        // Web
        public const string Older = "Older";
        public const string Beta = "Beta";
        public const string Latest = "Latest";

        // Services
        public const string Client = "Client";
        public const string Worker = "Worker";
        public const string SystemWorker = "SystemWorker";
        public const string Dispatcher = "Dispatcher";
        public const string Scheduler = "Scheduler";
        public const string Backup = "Backup";
        public const string Tools = "Tools";
        public const string MVT = "MVT";
        public const string FinanceEngine = "FinanceEngine";

        // InVision
        public const string InVisionCheck = "InVisionCheck";
        public const string InstallInVision = "InstallInVision";
        public const string UninstallInVision = "UninstallInVision";
        public const string InVisionUpgrade = "InVisionUpgrade";
        public const string UpgradeInVision = "UpgradeInVision";
        public const string InVisionUpgradeChecksSave = "InVisionUpgradeChecksSave";

        // InFront
        public const string UninstallInFront = "UninstallInFront";
        public const string InVisionUpgradeLatestCheck = "InVisionUpgradeLatestCheck";
        public const string InVisionUpgradeBetaCheck = "InVisionUpgradeBetaCheck";
        public const string InFrontCheck = "InFrontCheck";
        public const string InstallInFront = "InstallInFront";
        public const string InFrontUpgrade = "InFrontUpgrade";

        /// <summary>
        /// Same text as SAVE_FOLDER without the trailing backslash.
        /// </summary>
        public const string InstallFiles = "InstallFiles";
        public const string ConnectFlowToInvision = "ConnectFlowToInvision";

        /// <summary>
        /// PrefixScheduler "PBSC" starts with PrefixSystemWorker "PBS", so a starts-with test for
        /// "PBS" also matches scheduler names; test the longer prefix first.
        /// </summary>
        public const string PrefixWorker = "PBW";
        public const string PrefixDispatcher = "PBD";
        public const string PrefixSystemWorker = "PBS";
        public const string PrefixScheduler = "PBSC";
    }
}
