/*
 * Keeps a checkable list of field names for each of six item categories, shows one category at a
 * time, and on save copies the checked names of every category into SelectedDuplicateFields. The
 * constructor builds all six lists through CreateFields, which presets each item from
 * DefaultSelectedFields, and then shows Mail. ShowCategory points CurrentFields at the same
 * collection that CategoryFields holds, so checks made in the view change the shared items and
 * survive a switch between categories. Save reads all categories, while Reset clears only the
 * category on screen.
 */
using PSTCompress.Core;
using PSTCompress.ToolDetails;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace PSTCompress.ViewModels
{
    public class FieldCategoryViewModel : ViewModelBase
    {
        private string _headerText;
        private ObservableCollection<FieldItem> _currentFields;
        public string HeaderText
        {
            get { return _headerText; }
            set
            {
                _headerText = value;
                OnPropertyChanged("HeaderText");
            }
        }
        public ObservableCollection<FieldItem> CurrentFields
        {
            get { return _currentFields; }
            set
            {
                _currentFields = value;
                OnPropertyChanged("CurrentFields");
            }
        }
        public Dictionary<string, ObservableCollection<FieldItem>> CategoryFields { get; }
        public RelayCommand SaveCommand { get; }
        public RelayCommand ResetCommand { get; }
        /// <summary>
        /// Filled only by Save, and rebuilt on each save; a category with no checked field gets no
        /// key at all.
        /// </summary>
        public Dictionary<string, List<string>> SelectedDuplicateFields { get; private set; } = new Dictionary<string, List<string>>();
        /// <summary>
        /// CreateFields reads this while the constructor runs; field initializers run before the
        /// constructor body, so the sets are ready by then. For example, Mail "Subject" starts
        /// checked and Mail "To" does not.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> DefaultSelectedFields = new Dictionary<string, HashSet<string>>
        {
            ["Mail"] = new HashSet<string> { "Subject", "Mail Body" },
            ["Contact"] = new HashSet<string> { "Full Name", "Email Address", "Mobile Number" },
            ["Calendar"] = new HashSet<string> { "Subject", "Start Date", "End Date" },
            ["Task"] = new HashSet<string> { "Subject", "Start Date", "Due Date" },
            ["Notes"] = new HashSet<string> { "Body" },
            ["Journals"] = new HashSet<string> { "Subject", "Start" }
        };
        public FieldCategoryViewModel()
        {
            CategoryFields = new Dictionary<string, ObservableCollection<FieldItem>>
            {
                ["Mail"] = CreateFields("Mail",
                    "Subject", "Mail Body", "To", "From", "CC", "BCC", "Attachment",
                    "Sender Name", "Internet Message ID", "Sent Date"),
                ["Contact"] = CreateFields("Contact",
                    "Full Name", "Email Address", "Mobile Number", "Job Title",
                    "Categories", "Company", "Birthday"),
                ["Calendar"] = CreateFields("Calendar",
                    "Subject", "Start Date", "End Date", "Attachment", "Categories",
                    "To", "CC", "BCC", "From", "Location"),
                ["Task"] = CreateFields("Task",
                    "Subject", "Start Date", "Body", "Due Date", "Categories",
                    "Companies", "Status", "Attachment"),
                ["Notes"] = CreateFields("Notes",
                    "Body", "Categories", "Size", "Creation Date"),
                ["Journals"] = CreateFields("Journals",
                    "Subject", "Start", "Attachment", "Company", "Body",
                    "Categories", "Entry Types")
            };
            // Must follow the CategoryFields assignment, since ShowCategory looks the key up
            // there.
            ShowCategory("Mail");
            SaveCommand = new RelayCommand(Save);
            ResetCommand = new RelayCommand(Reset);
        }
        public void ShowCategory(string category)
        {
            // The key match is case-sensitive. An unknown name leaves the header and the current
            // list as they were.
            if (CategoryFields.ContainsKey(category))
            {
                HeaderText = "Please Select " + category + " Fields";
                CurrentFields = CategoryFields[category];
            }
        }
        private ObservableCollection<FieldItem> CreateFields(string category, params string[] fields)
        {
            // A field starts checked only when both its category and its name are in the defaults.
            // For example, Contact "Job Title" starts unchecked.
            return new ObservableCollection<FieldItem>(
                fields.Select(x => new FieldItem
                {
                    Name = x,
                    IsSelected = DefaultSelectedFields.ContainsKey(category)
                                 && DefaultSelectedFields[category].Contains(x)
                }));
        }
        private void Save(object obj)
        {
            // Cleared first so that a category whose checks were all removed since the last save
            // does not keep its old list.
            SelectedDuplicateFields.Clear();
            foreach (var category in CategoryFields)
            {
                var selected = category.Value.Where(x => x.IsSelected)
                                             .Select(x => x.Name)
                                             .ToList();
                if (selected.Any())
                {
                    SelectedDuplicateFields[category.Key] = selected;
                }
            }
            // The message is shown even when nothing was checked and the dictionary is left empty.
            MessageBox.Show("Duplicate fields saved successfully.", CToolDetails.ToolName,
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }
        private void Reset(object obj)
        {
            // Only the visible category is cleared, and its items are unchecked rather than set
            // back to the defaults.
            foreach (var field in CurrentFields)
            {
                field.IsSelected = false;
            }
        }
    }
}
