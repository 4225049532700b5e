// The adapter writer's part for a model (ModelAdapter): companies and their contacts held in
// memory, described by contacts.xsd, served under /sdata/crm/contacts/-/companies and .../contacts,
// with $schema, the companies('id')/contacts relationship and $syncSource/$syncTarget run as
// tracked workers. Requests must sign in (Digest, or Basic where the service allows it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Sage.Common.Expressions;
using Sage.Common.Syndication;
using Sage.Integration.Adapter.Model;
using Sage.Integration.Messaging;
using Sage.Integration.Messaging.Model;
using Sage.Utilities;

namespace Examples.Adapters.Contacts
{
    [Application("crm")]
    [Contract("contacts", "1.0", "Contacts", Namespace = ContactsAdapter.Namespace)]
    [Description("Contacts (model adapter example)")]
    public class ContactsAdapter : ModelAdapter
    {
        /// <summary>
        /// Shared by the model registration, the XmlType attributes of the payload and entry
        /// classes, and the RootType attributes of the feeds.
        /// </summary>
        public const string Namespace = "http://example.org/contacts";
        /// <summary>
        /// Part of the Digest hash input username:sdata:password, the same form the producer
        /// credential store keeps.
        /// </summary>
        private const string Realm = "sdata";

        private readonly List<Company> _oCompanies = new List<Company>();
        private readonly List<Contact> _oContacts = new List<Contact>();
        /// <summary>
        /// Maps each username to its plain password; OnGetContext derives the Digest hash from it
        /// on every request.
        /// </summary>
        private readonly Dictionary<string, string> _oUsers = new Dictionary<string, string>();

        public ContactsAdapter()
        {
            // The model named contacts is built from this assembly's types and the contacts.xsd
            // schema, in Namespace.
            RegisterModel(new Model("contacts", new[] { GetType().Assembly },
                LoadSchemas(GetType().Assembly, new[] { "contacts.xsd" }), new[] { Namespace }));

            Contact contact = new Contact { Id = "p1", Name = "Ada Lovelace", Email = "ada@example.org" };
            _oContacts.Add(contact);
            // The same Contact object is held both in _oContacts and in the company's Contacts
            // list. The collection initializer needs the list that the Company constructor
            // creates.
            _oCompanies.Add(new Company { Id = "c1", Name = "Analytical Engines", Contacts = { contact } });
            // The only user is manager; the password comes from the CONTACTS_PASSWORD environment
            // variable, or a built-in default when it is unset.
            _oUsers["manager"] = Environment.GetEnvironmentVariable("CONTACTS_PASSWORD") ?? "example";
        }

        /// <summary>
        /// Every request signs in first: the request checks the credentials it was sent against the
        /// user's digest hash (or plain password for Basic) and otherwise answers with a challenge.
        /// </summary>
        protected override ModelContext OnGetContext(IRequest request)
        {
            IUserAuthentication user = request.User;
            string password = null;
            // An unknown username, or a request without one, leaves password null, which becomes
            // UserNotFound below.
            if (user != null && user.Username != null)
                _oUsers.TryGetValue(user.Username, out password);

            // For user manager the Digest check compares against the hash of "manager:sdata:"
            // followed by the password.
            AuthenticationValidateResult result = password == null ? AuthenticationValidateResult.UserNotFound
                : user.Validate(HashHelper.ComputeHash(user.Username + ":" + Realm + ":" + password));
            // If the hash does not validate, the plain password is tried as a second check for
            // Basic sign-in. Only when both fail is a challenge sent, carrying the first result.
            if (result != AuthenticationValidateResult.Valid && (password == null || user.Validate(password) != AuthenticationValidateResult.Valid))
                user.RespondUnauthorized(result, "/sdata/crm", user.Opaque, "Sign in to the contacts adapter");

            // A poll of $syncSource('id')/$syncTarget('id') names its worker in the path.
            UriPathSegment last = request.Uri.LastPathSegment;
            // For example, $syncTarget('t42') sets trackingID to t42, unless the query already
            // gave a trackingID.
            if (last.Text.StartsWith("$sync") && last.HasPredicate && request.Uri.TrackingID == null)
                request.Uri["trackingID"] = last.Predicate.Trim('\'');
            return base.OnGetContext(request);
        }

        protected override IModelInstance OnGetRootObject(ModelContext context)
        {
            // The collection in the URL picks the feed type. CompanyFeed gets the companies list
            // as payload, and every other feed type gets the contacts list.
            Type feedType = context.GetRootFeedType(context.Uri.CollectionType);
            IModelInstance root = (IModelInstance)Activator.CreateInstance(feedType);
            root.Payload = feedType == typeof(CompanyFeed) ? (object)_oCompanies : _oContacts;
            return root;
        }

        /// <summary>
        /// A key predicate ('c1') matches the identifier, a where predicate (name eq 'x') the fields.
        /// </summary>
        protected override IModelInstance OnGetItem(ModelContext context, IModelInstance instance, IExpression expression, out bool handled)
        {
            // Always handled here. The first item that matches is returned, and null when none
            // matches.
            handled = true;
            foreach (IIdentified item in FindEnumerable(instance))
            {
                object value = expression.Evaluate(new InstanceExpressionEnvironment(item));
                // A where predicate evaluates to true for a match, while a key predicate such as
                // 'c1' evaluates to the identifier itself and is compared with Id.
                if (true.Equals(value) || item.Id.Equals(value))
                    return context.CreateModelInstance(instance, item.GetType(), item);
            }
            return null;
        }

        protected override IModelInstance OnApplyFilter(ModelContext context, IModelInstance instance, IExpression expression, out bool handled)
        {
            handled = true;
            // The result list has the payload's own list type, for example List<Contact>, and
            // holds the items whose expression evaluates to true, in order.
            IList found = (IList)Activator.CreateInstance(instance.Payload.GetType());
            foreach (object item in FindEnumerable(instance))
                if (true.Equals(expression.Evaluate(new InstanceExpressionEnvironment(item))))
                    found.Add(item);
            // The filtered instance takes the original's parent and entity type, so it sits where
            // the unfiltered collection sat.
            return context.CreateModelInstance(instance.Parent, context.GetEntityFromInstance(instance).EntityType, found);
        }

        /// <summary>
        /// Appends without looking at Id, so posting an existing id twice leaves two items.
        /// SyncWorker avoids this by choosing PUT for known ids.
        /// </summary>
        protected override IModelInstance OnPostRequest(ModelContext context, IModelInstance parent, IModelInstance instance)
        {
            ((IList)parent.Payload).Add(instance.Payload);
            instance.Parent = parent;
            return instance;
        }

        /// <summary>
        /// Every item with the payload's Id is replaced, as the loop goes on after a match. When
        /// none matches, the list is unchanged and the instance is still returned.
        /// </summary>
        protected override IModelInstance OnPutRequest(ModelContext context, IModelInstance parent, IModelInstance instance)
        {
            IList list = (IList)parent.Payload;
            for (int i = 0; i < list.Count; i++)
                if (((IIdentified)list[i]).Id == ((IIdentified)instance.Payload).Id)
                {
                    // The company's contacts are not part of its payload; keep them.
                    if (instance.Payload is Company)
                        ((Company)instance.Payload).Contacts = ((Company)list[i]).Contacts;
                    list[i] = instance.Payload;
                }
            return instance;
        }

        /// <summary>
        /// List.Remove matches with Equals, which Company and Contact leave as reference equality,
        /// so only the stored object itself is removed.
        /// </summary>
        protected override void OnDeleteRequest(ModelContext context, IModelInstance parent, IModelInstance instance)
        {
            ((IList)parent.Payload).Remove(instance.Payload);
        }

        /// <summary>
        /// No sync digest is kept, so null is returned.
        /// </summary>
        protected override Digest OnGetSyncDigestRequest(ModelContext context)
        {
            return null;
        }

        protected override ISyncProvider OnGetSyncProvider(ModelContext context)
        {
            return null;
        }

        /// <summary>
        /// $syncSource: a worker collects the resources of the kind; the client polls for them.
        /// </summary>
        protected override void OnPostSyncSourceRequest(ModelContext context)
        {
            // The worker takes the request's tracking ID, which OnGetContext may have set from the
            // path, and is started before the base handler runs.
            new SyncWorker(this, context, null).Begin();
            base.OnPostSyncSourceRequest(context);
        }

        protected override void OnGetSyncSourceRequest(ModelContext context)
        {
            // A poll is handed to AsyncManager.Current, and SyncWorker.OnProcess below builds the
            // answer for this kind of worker.
            AsyncManager.Current.Process(context.Request);
        }

        /// <summary>
        /// $syncTarget: a worker applies the posted entries to the store; the client polls for it.
        /// </summary>
        protected override void OnPostSyncTargetRequest(ModelContext context, IFeed feed)
        {
            // The posted feed becomes the worker's target, so this worker writes to the store
            // instead of collecting from it.
            new SyncWorker(this, context, feed).Begin();
        }

        protected override void OnGetSyncTargetRequest(ModelContext context)
        {
            AsyncManager.Current.Process(context.Request);
        }

        /// <summary>
        /// A null target means a $syncSource run that collects a feed. A non-null target means a
        /// $syncTarget run that applies the feed's entries.
        /// </summary>
        private class SyncWorker : AsyncWorker
        {
            private readonly ContactsAdapter _oAdapter;
            private readonly ModelContext _oContext;
            private readonly IFeed _oTarget;
            private IModelInstance _oResult;
            /// <summary>
            /// Taken at construction, so ElapsedSeconds counts from when the POST created the
            /// worker.
            /// </summary>
            private readonly DateTime _oStarted = DateTime.Now;

            public SyncWorker(ContactsAdapter adapter, ModelContext context, IFeed target)
                : base(context.Request, context.Uri.TrackingID)
            {
                _oAdapter = adapter;
                _oContext = context;
                _oTarget = target;
            }

            protected override void OnExecute()
            {
                // The root collection named by the request URI, as OnGetRootObject builds it.
                IModelInstance root = _oAdapter.GetObject(_oContext);
                if (_oTarget == null)
                {
                    // The source result is kept for OnProcess to return once the worker is
                    // complete.
                    _oResult = _oAdapter.FinaliseContent(_oContext, _oContext.Uri.ToString(), root);
                    return;
                }
                foreach (IModelInstance entry in _oTarget.Entries)
                {
                    bool exists = false;
                    // Checks every item without stopping early. An entry whose Id is already
                    // present is applied as a PUT, and a new Id as a POST.
                    foreach (IIdentified item in FindEnumerable(root))
                        exists |= item.Id == ((IIdentified)entry.Payload).Id;
                    if (exists)
                        _oAdapter.OnPutRequest(_oContext, root, entry);
                    else
                        _oAdapter.OnPostRequest(_oContext, root, entry);
                }
            }

            /// <summary>
            /// A poll answers 202 with the progress while the worker runs, then the outcome.
            /// </summary>
            protected override void OnProcess(IRequest request)
            {
                IResponse response = request.Response;
                // Progress is only ever 0 or 100. The elapsed time is truncated, so after 2.7
                // seconds ElapsedSeconds is 2, and clients are told to poll again in 500 ms.
                Tracking tracking = new Tracking
                {
                    Progress = IsComplete ? 100 : 0,
                    ElapsedSeconds = (int)(DateTime.Now - _oStarted).TotalSeconds,
                    PollingMillis = 500
                };
                if (!IsComplete)
                {
                    response.Tracking = tracking;
                    response.StatusCode = System.Net.HttpStatusCode.Accepted;
                    return;
                }
                // Once complete, the worker is taken out of the manager, so the poll that receives
                // the outcome is the last one it answers.
                AsyncManager.Current.Remove(request);
                // A failure in OnExecute comes back to the polling client as an exception that
                // wraps the original one.
                if (Exception != null)
                    throw new InvalidOperationException(Exception.Message, Exception);
                // A source run answers with its feed. A target run has no result and answers with
                // the tracking at 100.
                if (_oResult != null)
                    response.Feed = (IFeed)_oResult;
                else
                    response.Tracking = tracking;
            }
        }
    }

    /// <summary>
    /// OnGetItem, OnPutRequest and SyncWorker match items through Id.
    /// </summary>
    public interface IIdentified
    {
        string Id { get; }
    }

    [XmlType("company", Namespace = ContactsAdapter.Namespace)]
    public class Company : IIdentified
    {
        /// <summary>
        /// The list is created here, so the collection initializer in ContactsAdapter and the
        /// relationship always have a list to add to.
        /// </summary>
        public Company()
        {
            Contacts = new List<Contact>();
        }

        [XmlElement("id")] public string Id { get; set; }
        [XmlElement("name")] public string Name { get; set; }
        /// <summary>
        /// Left out of the serialized payload. The relationship is exposed through
        /// CompanyEntry.Contacts instead, which is why OnPutRequest copies the list across.
        /// </summary>
        [XmlIgnore] public List<Contact> Contacts { get; set; }
    }

    [XmlType("contact", Namespace = ContactsAdapter.Namespace)]
    public class Contact : IIdentified
    {
        [XmlElement("id")] public string Id { get; set; }
        [XmlElement("name")] public string Name { get; set; }
        [XmlElement("email")] public string Email { get; set; }
    }

    [XmlType("company", Namespace = ContactsAdapter.Namespace)]
    public class CompanyEntry : ModelFeedEntry<Company>
    {
        /// <summary>The companies('id')/contacts relationship (Company.Contacts).</summary>
        public ContactFeed Contacts { get; set; }

        /// <summary>
        /// The key of a company entry is its Id, for example c1.
        /// </summary>
        protected override object OnGetPrimaryKey(out bool handled)
        {
            handled = true;
            return Payload.Id;
        }
    }

    [XmlType("contact", Namespace = ContactsAdapter.Namespace)]
    public class ContactEntry : ModelFeedEntry<Contact>
    {
        protected override object OnGetPrimaryKey(out bool handled)
        {
            // The key of a contact entry is its Id, for example p1.
            handled = true;
            return Payload.Id;
        }
    }

    /// <summary>
    /// Ties the XML type company in Namespace to this feed, holding List&lt;Company&gt; payloads
    /// with CompanyEntry entries.
    /// </summary>
    [RootType("company", ContactsAdapter.Namespace)]
    public class CompanyFeed : ModelFeed<List<Company>, Company, CompanyEntry>
    {
    }

    /// <summary>
    /// Ties the XML type contact in Namespace to this feed, holding List&lt;Contact&gt; payloads
    /// with ContactEntry entries.
    /// </summary>
    [RootType("contact", ContactsAdapter.Namespace)]
    public class ContactFeed : ModelFeed<List<Contact>, Contact, ContactEntry>
    {
    }
}
