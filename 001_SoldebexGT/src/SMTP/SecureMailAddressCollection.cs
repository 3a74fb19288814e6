/*
 * Holds SecureMailAddress items, refuses null entries and can turn a string of several addresses
 * into separate items.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Mail;

namespace Soldebex.GT.SMTP
{
    public class SecureMailAddressCollection : Collection<SecureMailAddress>
    {
        public SecureMailAddressCollection()
        {
        }

        public void Add(string addresses)
        {

            MailAddressCollection coll = new MailAddressCollection();
            coll.Add(addresses);
            foreach (var var in coll)
            {
                base.Add(new SecureMailAddress(var.Address));
            }
        }

        /// <summary>
        /// Collection&lt;T&gt; sends Add and Insert through here and the indexer through SetItem,
        /// so every path rejects null.
        /// </summary>
        protected override void InsertItem(int index, SecureMailAddress item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, SecureMailAddress item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            base.SetItem(index, item);
        }
    }
}
