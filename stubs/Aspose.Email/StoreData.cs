// Stand-in for Aspose.Email (a paid library that can't be used here): the plain classes that are
// written to and read from the one JSON file holding a whole store. It does not read real Outlook
// PST files.
using System.Text.Json;
using System.Text.Json.Serialization;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    internal class StoreData
    {
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public FolderData Root { get; set; }

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Throws InvalidDataException for anything that is not a store of this shape, the way the
        /// real library throws for a corrupt PST.
        /// </summary>
        public static StoreData Load(string path)
        {
            StoreData data;
            try
            {
                data = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(path), Options);
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Not a readable store file: " + path, ex);
            }

            if (data == null || data.Root == null)
                throw new InvalidDataException("Not a readable store file: " + path);

            data.Root.Normalize();
            return data;
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
        }
    }

    internal class FolderData
    {
        public string Name { get; set; }
        public string ContainerClass { get; set; }
        public string EntryId { get; set; }
        public List<FolderData> SubFolders { get; set; } = new();
        public List<MessageData> Messages { get; set; } = new();

        /// <summary>
        /// Fills in lists left out of the file and gives a folder without an id a new one.
        /// </summary>
        public void Normalize()
        {
            Name ??= string.Empty;
            EntryId ??= Guid.NewGuid().ToString("N");
            SubFolders ??= new();
            Messages ??= new();
            SubFolders.RemoveAll(f => f == null);
            Messages.RemoveAll(m => m == null);

            foreach (var sub in SubFolders)
            {
                sub.Normalize();
            }
        }
    }

    internal class MessageData
    {
        public MapiItemType Type { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderName { get; set; }
        public DateTime? DeliveryTime { get; set; }
        public DateTime? ClientSubmitTime { get; set; }
        public string[] Categories { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? StartTime { get; set; }
        public List<AttachmentData> Attachments { get; set; }
    }

    internal class AttachmentData
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }
}
