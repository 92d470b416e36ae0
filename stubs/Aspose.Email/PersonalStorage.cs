// Stand-in for Aspose.Email (a paid library that can't be used here): keeps a whole store in one
// JSON file. It does not read real Outlook PST files.
using System.Collections;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion
    {
        Unicode
    }

    public class PersonalStorage : IDisposable
    {
        private readonly string _path;
        private readonly StoreData _data;
        private bool _disposed;

        // Set by Create and by every change; a changed store is written when disposed.
        internal bool IsChanged { get; set; }

        private PersonalStorage(string path, StoreData data)
        {
            _path = path;
            _data = data;
            Store = new MessageStore(this, data);
            RootFolder = new FolderInfo(this, data.Root);
        }

        public MessageStore Store { get; }
        public FolderInfo RootFolder { get; }

        /// <summary>
        /// Throws when the file is missing or is not a store of this stand-in's JSON shape.
        /// </summary>
        public static PersonalStorage FromFile(string path)
        {
            return new PersonalStorage(path, StoreData.Load(path));
        }

        /// <summary>
        /// Makes an empty store and writes it at once, replacing any file at the path.
        /// </summary>
        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            var data = new StoreData
            {
                DisplayName = Path.GetFileNameWithoutExtension(path),
                Root = new FolderData()
            };
            data.Root.Normalize();

            var storage = new PersonalStorage(path, data);
            data.Save(path);
            storage.IsChanged = true;
            return storage;
        }

        /// <summary>
        /// Gives a copy: changing it leaves the stored message alone.
        /// </summary>
        public MapiMessage ExtractMessage(MessageInfo messageInfo)
        {
            if (messageInfo == null)
                throw new ArgumentNullException(nameof(messageInfo));

            return MapiMessage.FromData(messageInfo.Data);
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            if (IsChanged)
            {
                _data.Save(_path);
                IsChanged = false;
            }
        }
    }

    public class MessageStore
    {
        private readonly PersonalStorage _owner;
        private readonly StoreData _data;

        internal MessageStore(PersonalStorage owner, StoreData data)
        {
            _owner = owner;
            _data = data;
        }

        public bool IsPasswordProtected => !string.IsNullOrEmpty(_data.Password);

        public bool IsPasswordValid(string password)
        {
            return !IsPasswordProtected || _data.Password == password;
        }

        public void ChangeDisplayName(string displayName)
        {
            _data.DisplayName = displayName;
            _owner.IsChanged = true;
        }
    }

    public class FolderInfo
    {
        private readonly PersonalStorage _owner;
        private readonly FolderData _data;

        internal FolderInfo(PersonalStorage owner, FolderData data)
        {
            _owner = owner;
            _data = data;
        }

        public string DisplayName => _data.Name;
        public int ContentCount => _data.Messages.Count;
        public bool HasSubFolders => _data.SubFolders.Count > 0;
        public string ContainerClass => _data.ContainerClass ?? string.Empty;
        public string EntryIdString => _data.EntryId;

        public FolderInfoCollection GetSubFolders()
        {
            return new FolderInfoCollection(_data.SubFolders.Select(f => new FolderInfo(_owner, f)).ToList());
        }

        /// <summary>
        /// Finds a direct subfolder by name, ignoring case; null when there is none.
        /// </summary>
        public FolderInfo GetSubFolder(string name)
        {
            var found = _data.SubFolders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : new FolderInfo(_owner, found);
        }

        public FolderInfo AddSubFolder(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Folder name is required.", nameof(name));

            if (GetSubFolder(name) != null)
                throw new InvalidOperationException("A folder named '" + name + "' already exists in '" + DisplayName + "'.");

            var folder = new FolderData { Name = name };
            folder.Normalize();
            _data.SubFolders.Add(folder);
            _owner.IsChanged = true;
            return new FolderInfo(_owner, folder);
        }

        public void ChangeContainerClass(string containerClass)
        {
            _data.ContainerClass = containerClass;
            _owner.IsChanged = true;
        }

        /// <summary>
        /// Lists the messages as they are now; adding messages later does not disturb the list.
        /// </summary>
        public IEnumerable<MessageInfo> EnumerateMessages()
        {
            return _data.Messages.Select(m => new MessageInfo(m)).ToList();
        }

        /// <summary>
        /// Stores a copy of the message; later changes to the message do not reach the store.
        /// </summary>
        public void AddMessage(MapiMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            _data.Messages.Add(message.ToData());
            _owner.IsChanged = true;
        }
    }

    public class FolderInfoCollection : IEnumerable<FolderInfo>
    {
        private readonly List<FolderInfo> _folders;

        internal FolderInfoCollection(List<FolderInfo> folders)
        {
            _folders = folders;
        }

        public IEnumerator<FolderInfo> GetEnumerator()
        {
            return _folders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MessageInfo
    {
        internal MessageInfo(MessageData data)
        {
            Data = data;
        }

        internal MessageData Data { get; }
    }
}
