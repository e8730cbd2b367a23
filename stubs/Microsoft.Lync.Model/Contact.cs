// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model): contacts, their information and settings,
// and the signed-in user (Self), kept in memory.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Lync.Model
{
    public enum ContactInformationType
    {
        DisplayName,
        PrimaryDisplayName,
        Activity,
        PersonalNote
    }

    public enum PublishableContactInformationType
    {
        PersonalNote,
        Availability
    }

    public enum ContactSetting
    {
        PrivacyRelationship
    }

    public enum AccessLevel
    {
        NoDefinedAccess,
        Friends,
        WorkGroup,
        Colleague,
        ExternalContact,
        Blocked
    }

    public class ContactInformationChangedEventArgs : EventArgs
    {
        internal ContactInformationChangedEventArgs(IEnumerable<ContactInformationType> changed)
        {
            ChangedContactInformation = changed;
        }

        public IEnumerable<ContactInformationType> ChangedContactInformation { get; private set; }
    }

    public class Contact
    {
        private readonly Dictionary<ContactInformationType, object> _information = new Dictionary<ContactInformationType, object>();

        internal Contact(string uri)
        {
            Uri = uri;
            // In this stub a new contact's display names are its URI minus "sip:", where Lync
            // fills them from the contact's own information.
            Store(ContactInformationType.DisplayName, uri.Replace("sip:", ""));
            Store(ContactInformationType.PrimaryDisplayName, uri.Replace("sip:", ""));
            Store(ContactInformationType.Activity, string.Empty);
            Store(ContactInformationType.PersonalNote, string.Empty);
            Settings = new Dictionary<ContactSetting, object>();
            Settings[ContactSetting.PrivacyRelationship] = AccessLevel.NoDefinedAccess;
        }

        public event EventHandler<ContactInformationChangedEventArgs> ContactInformationChanged;

        public string Uri { get; private set; }

        public IDictionary<ContactSetting, object> Settings { get; private set; }

        public object GetContactInformation(ContactInformationType type)
        {
            return _information[type];
        }

        public IAsyncResult BeginChangeSetting(ContactSetting setting, object value, AsyncCallback callback, object state)
        {
            Settings[setting] = value;
            return CompletedResult.Complete(callback, state, null);
        }

        public void EndChangeSetting(IAsyncResult result)
        {
            CompletedResult.End(result);
        }

        internal void Store(ContactInformationType type, object value)
        {
            _information[type] = value;
        }

        // Lync raises this from a thread of its own.
        internal void RaiseContactInformationChanged(IEnumerable<ContactInformationType> changed)
        {
            EventHandler<ContactInformationChangedEventArgs> handler = ContactInformationChanged;
            if (handler != null)
            {
                ThreadPool.QueueUserWorkItem(delegate { handler(this, new ContactInformationChangedEventArgs(changed)); });
            }
        }
    }

    public class ContactManager
    {
        private readonly Dictionary<string, Contact> _contacts = new Dictionary<string, Contact>();

        internal ContactManager()
        {
            Groups = new Group.GroupCollection();
            // The contact list here starts with one empty group, where Lync loads the user's own
            // groups.
            Groups.Add(new Group.Group("Other Contacts"));
        }

        public Group.GroupCollection Groups { get; private set; }

        public Contact GetContactByUri(string uri)
        {
            Contact contact;
            if (!_contacts.TryGetValue(uri, out contact))
            {
                contact = new Contact(uri);
                _contacts.Add(uri, contact);
            }
            return contact;
        }

        public IAsyncResult BeginRemoveContactFromAllGroups(Contact contact, AsyncCallback callback, object state)
        {
            foreach (Group.Group group in Groups)
            {
                group.Remove(contact);
            }
            return CompletedResult.Complete(callback, state, null);
        }

        public void EndRemoveContactFromAllGroups(IAsyncResult result)
        {
            CompletedResult.End(result);
        }
    }

    public class Self
    {
        // The activity text that Lync shows for each availability.
        private static readonly Dictionary<int, string> Activities = new Dictionary<int, string>
        {
            { 3500, "Available" },
            { 5500, "Inactive" },
            { 6500, "Busy" },
            { 9500, "Do not disturb" },
            { 12500, "Be right back" },
            { 15500, "Away" },
            { 18500, "Appear offline" }
        };

        internal Self(Contact contact)
        {
            Contact = contact;
            Contact.Store(ContactInformationType.Activity, Activities[3500]);
        }

        public Contact Contact { get; private set; }

        public IAsyncResult BeginPublishContactInformation(IEnumerable<KeyValuePair<PublishableContactInformationType, object>> values, AsyncCallback callback, object state)
        {
            List<ContactInformationType> changed = new List<ContactInformationType>();
            foreach (KeyValuePair<PublishableContactInformationType, object> value in values)
            {
                switch (value.Key)
                {
                    case PublishableContactInformationType.PersonalNote:
                        Contact.Store(ContactInformationType.PersonalNote, value.Value);
                        changed.Add(ContactInformationType.PersonalNote);
                        break;
                    case PublishableContactInformationType.Availability:
                        Contact.Store(ContactInformationType.Activity, Activities[(int)value.Value]);
                        changed.Add(ContactInformationType.Activity);
                        break;
                }
            }
            Contact.RaiseContactInformationChanged(changed);
            return CompletedResult.Complete(callback, state, null);
        }

        public void EndPublishContactInformation(IAsyncResult result)
        {
            CompletedResult.End(result);
        }
    }
}
