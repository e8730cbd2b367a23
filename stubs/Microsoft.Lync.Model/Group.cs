// Stand-in for the Lync 2013 client SDK (Microsoft.Lync.Model.Group): contact groups kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Lync.Model.Group
{
    public class Group : IEnumerable<Contact>
    {
        private readonly List<Contact> _contacts = new List<Contact>();

        internal Group(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }

        public IAsyncResult BeginAddContact(Contact contact, AsyncCallback callback, object state)
        {
            if (_contacts.Contains(contact))
            {
                throw new InvalidOperationException("The contact is already in the group.");
            }
            _contacts.Add(contact);
            return CompletedResult.Complete(callback, state, null);
        }

        public IEnumerator<Contact> GetEnumerator()
        {
            return _contacts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Remove(Contact contact)
        {
            _contacts.Remove(contact);
        }
    }

    public class GroupCollection : IEnumerable<Group>
    {
        private readonly List<Group> _groups = new List<Group>();

        public bool TryGetGroup(string name, out Group group)
        {
            group = _groups.Find(g => g.Name == name);
            return group != null;
        }

        public IEnumerator<Group> GetEnumerator()
        {
            return _groups.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Add(Group group)
        {
            _groups.Add(group);
        }
    }
}
