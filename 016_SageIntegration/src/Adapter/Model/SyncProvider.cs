/*
 * Abstract base that holds a ModelContext and fulfils ISyncProvider by forwarding each explicit
 * Get...Provider call to the matching protected On... method that a subclass must supply. The
 * context is set once in the constructor and has no setter, so subclasses reach it through the
 * read-only Context property. Because the interface members are implemented explicitly, callers
 * can reach them only through an ISyncProvider reference.
 */
using static Sage.Integration.Adapter.Model.ModelAdapter;

namespace Sage.Integration.Adapter.Model
{
    public abstract class SyncProvider : ISyncProvider
    {
        private ModelContext _oContext;

        protected SyncProvider(ModelContext context)
        {
            _oContext = context;
        }

        public ModelContext Context
        {
            get { return _oContext; }
        }
        #region ISyncProvider Members

        /// <summary>
        /// Nothing is cached here, so every call runs the subclass override again and returns
        /// whatever it returns.
        /// </summary>
        ISyncResourceProvider ISyncProvider.GetResourceProvider()
        {
            return OnGetResourceProvider();
        }

        ISyncDigestProvider ISyncProvider.GetDigestProvider()
        {
            return OnGetDigestProvider();
        }

        ISyncResourceKindProvider ISyncProvider.GetResourceKindProvider()
        {
            return OnGetResourceKindProvider();
        }

        ISyncSourceProvider ISyncProvider.GetSourceProvider()
        {
            return OnGetSourceProvider();
        }

        ISyncTargetProvider ISyncProvider.GetTargetProvider()
        {
            return OnGetTargetProvider();
        }

        #endregion

        #region Protected Members
        protected abstract ISyncResourceProvider OnGetResourceProvider();

        protected abstract ISyncResourceKindProvider OnGetResourceKindProvider();

        protected abstract ISyncDigestProvider OnGetDigestProvider();

        protected abstract ISyncSourceProvider OnGetSourceProvider();

        protected abstract ISyncTargetProvider OnGetTargetProvider();
        #endregion
    }
}
