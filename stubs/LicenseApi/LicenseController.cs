// Stand-in for the maker's licence client (LicenseApi), which can't be had here. Its licence server
// can't be reached, so this stand-in always refuses: every status is Trial or demo, activations
// fail and no key, file, date or setting makes it answer Full. Only the request file is made for
// real, on this machine.
using System.Text.Json;

namespace LicenseApi
{
    // Full, Professional, Proffessional and FULL_VERSION are one status under several names, as
    // are Trial and TRIAL_VERSION.
    public enum ToolVersion
    {
        Trial = 0,
        TRIAL_VERSION = Trial,
        Trial_Premium = 1,
        Full = 2,
        Professional = Full,
        Proffessional = Full,
        FULL_VERSION = Full,
        Expired = 3
    }

    public enum ModuleStatus
    {
        MODULE_DEMO = 0,
        MODULE_EXPIRED = 1,
        Expired = MODULE_EXPIRED
    }

    public enum ItemStatus
    {
        LimitReached = 0,
        AlreadyExists = 1
    }

    public enum PricingType
    {
        Perpetual = 3
    }

    public class SubscriptionRequestModel
    {
        public int ModuleIndex { get; set; }
        public string ModelName { get; set; }
        public PricingType pricingType { get; set; }
    }

    public class LicenseController
    {
        private const string Unreachable = "The licence server can't be reached.";
        private readonly int _toolId;
        private readonly string _toolName;

        public LicenseController(int toolId, string toolName)
        {
            _toolId = toolId;
            _toolName = toolName;
        }

        public ToolVersion GetLicenceStatus(int days) => ToolVersion.Trial;

        public ModuleStatus GetModuleStatus(int moduleId, string moduleName) => ModuleStatus.MODULE_DEMO;

        public ItemStatus GetItemStatusOnAddItem(int moduleId, string moduleName, string itemId, ref string message)
        {
            message = Unreachable;
            return ItemStatus.LimitReached;
        }

        public string GetShotName(string moduleName) => null;

        public bool ActivateLicenseByKey(string licenseKey, int moduleId, out string failedReason)
        {
            failedReason = Unreachable;
            return false;
        }

        public bool ActivateLicense(string licenseFilePath, out string failedReason)
        {
            failedReason = Unreachable;
            return false;
        }

        public void RequestLicenceFile(string customerEmail)
        {
            throw new InvalidOperationException(Unreachable);
        }

        public Task<ToolVersion> CheckIsAuthenticatedLicenceAsync(string licenseFilePath) => Task.FromResult(ToolVersion.Trial);

        /// <summary>
        /// Writes the request for the given modules to a file in the user's documents and returns
        /// its path.
        /// </summary>
        public string GenerateCustomLicenceRequest(List<SubscriptionRequestModel> modules)
        {
            var request = new
            {
                ToolId = _toolId,
                ToolName = _toolName,
                Modules = modules.Select(m => new { m.ModuleIndex, m.ModelName, PricingType = m.pricingType.ToString() })
            };
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(folder))
                folder = Path.GetTempPath();
            string file = Path.Combine(folder, $"{_toolName}_LicenceRequest_{DateTime.Now:yyyyMMdd_HHmmss}.req");
            File.WriteAllText(file, JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }));
            return file;
        }
    }
}
