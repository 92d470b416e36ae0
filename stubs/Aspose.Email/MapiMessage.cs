// Stand-in for Aspose.Email (a paid library that can't be used here): a message read from or
// written to the stand-in's JSON store. It does not read real Outlook messages.
using System.Collections.Specialized;
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Mapi
{
    public enum MapiItemType
    {
        Message,
        Calendar,
        Contact,
        Task,
        Journal,
        Note
    }

    public class MapiMessage : IDisposable
    {
        private DateTime _startDate;
        private DateTime _dueDate;
        private DateTime _startTime;

        public string Subject { get; set; }
        public string Body { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderName { get; set; }
        public DateTime DeliveryTime { get; set; }
        public DateTime ClientSubmitTime { get; set; }
        public string[] Categories { get; set; }
        public MapiItemType SupportedType { get; private set; }

        // Looked up by name, ignoring case; a missing header gives null.
        public NameValueCollection Headers { get; } = new NameValueCollection();

        public MapiAttachmentCollection Attachments { get; } = new MapiAttachmentCollection();

        /// <summary>
        /// Gives the calendar, task or journal view of the item; null for other types.
        /// </summary>
        public IMapiMessageItem ToMapiMessageItem()
        {
            // Contact and Note items give null in this stub, unlike Aspose.Email, which converts
            // them to contact and note objects. The three objects made here carry only the dates
            // this store keeps.
            switch (SupportedType)
            {
                case MapiItemType.Calendar:
                    return new MapiCalendar(_startDate);
                case MapiItemType.Task:
                    return new MapiTask(_startDate, _dueDate);
                case MapiItemType.Journal:
                    return new MapiJournal(_startTime);
                default:
                    return null;
            }
        }

        public void Dispose()
        {
        }

        internal static MapiMessage FromData(MessageData data)
        {
            var msg = new MapiMessage
            {
                SupportedType = data.Type,
                Subject = data.Subject,
                Body = data.Body,
                SenderEmailAddress = data.SenderEmailAddress,
                SenderName = data.SenderName,
                DeliveryTime = data.DeliveryTime ?? DateTime.MinValue,
                ClientSubmitTime = data.ClientSubmitTime ?? DateTime.MinValue,
                Categories = data.Categories == null ? null : (string[])data.Categories.Clone(),
                _startDate = data.StartDate ?? DateTime.MinValue,
                _dueDate = data.DueDate ?? DateTime.MinValue,
                _startTime = data.StartTime ?? DateTime.MinValue
            };

            if (data.Headers != null)
            {
                foreach (var header in data.Headers)
                {
                    msg.Headers[header.Key] = header.Value;
                }
            }

            if (data.Attachments != null)
            {
                foreach (var att in data.Attachments.Where(a => a != null))
                {
                    msg.Attachments.Add(att.Name, att.Data);
                }
            }

            return msg;
        }

        internal MessageData ToData()
        {
            var data = new MessageData
            {
                Type = SupportedType,
                Subject = Subject,
                Body = Body,
                SenderEmailAddress = SenderEmailAddress,
                SenderName = SenderName,
                DeliveryTime = NullIfUnset(DeliveryTime),
                ClientSubmitTime = NullIfUnset(ClientSubmitTime),
                Categories = Categories == null || Categories.Length == 0 ? null : (string[])Categories.Clone(),
                StartDate = NullIfUnset(_startDate),
                DueDate = NullIfUnset(_dueDate),
                StartTime = NullIfUnset(_startTime)
            };

            if (Headers.Count > 0)
            {
                data.Headers = new Dictionary<string, string>();
                foreach (string key in Headers.AllKeys.Where(k => k != null))
                {
                    data.Headers[key] = Headers[key];
                }
            }

            if (Attachments.Count > 0)
            {
                data.Attachments = new List<AttachmentData>();
                for (int i = 0; i < Attachments.Count; i++)
                {
                    data.Attachments.Add(new AttachmentData
                    {
                        Name = Attachments[i].LongFileName,
                        Data = (byte[])Attachments[i].BinaryData?.Clone()
                    });
                }
            }

            return data;
        }

        private static DateTime? NullIfUnset(DateTime value)
        {
            return value == DateTime.MinValue ? null : value;
        }
    }

    public class MapiAttachment
    {
        internal MapiAttachment(string name, byte[] data)
        {
            LongFileName = name;
            FileName = name;
            BinaryData = data == null ? null : (byte[])data.Clone();
        }

        public string LongFileName { get; }
        public string FileName { get; }
        public byte[] BinaryData { get; }
    }

    public class MapiAttachmentCollection
    {
        private readonly List<MapiAttachment> _items = new List<MapiAttachment>();

        public int Count => _items.Count;

        public MapiAttachment this[int index] => _items[index];

        public void Add(string name, byte[] data)
        {
            _items.Add(new MapiAttachment(name, data));
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
        }

        public void Clear()
        {
            _items.Clear();
        }
    }

    public interface IMapiMessageItem
    {
    }

    public class MapiCalendar : IMapiMessageItem
    {
        internal MapiCalendar(DateTime startDate)
        {
            StartDate = startDate;
        }

        public DateTime StartDate { get; }
    }

    public class MapiTask : IMapiMessageItem
    {
        internal MapiTask(DateTime startDate, DateTime dueDate)
        {
            StartDate = startDate;
            DueDate = dueDate;
        }

        public DateTime StartDate { get; }
        public DateTime DueDate { get; }
    }

    public class MapiJournal : IMapiMessageItem
    {
        internal MapiJournal(DateTime startTime)
        {
            StartTime = startTime;
        }

        public DateTime StartTime { get; }
    }
}
