/*
 * Lists project items through a native query handle that the SDK creates and walks. ProjectItems
 * holds the query settings (a parent item, a repository's top level, or a changeset) and builds
 * the handle lazily in GetQueryHandle, keeping it until disposed. Each GetEnumerator passes that
 * handle to a new ProjectItemEnum, which takes its own copy so every enumeration has its own
 * cursor. The enumerator asks the SDK for the first or next item and builds the full item through
 * Repository.ProjectItemById. SDK errors from the create and walk calls surface as EClientError
 * through Connection.HandleExceptions.
 */
using System;
using System.Collections;

namespace MeltaTra.Client
{
    /// <summary>
    /// Walks a copy of a project item query and builds each item as Repository.ProjectItemById
    /// does. The copy is released on dispose or finalization.
    /// </summary>
    public class ProjectItemEnum : IEnumerator, IDisposable
    {
        private Repository m_oRepository;
        private IntPtr m_tQueryHandle;
        private ProjectItem m_oCurrent;
        private bool m_bDisposed;

        internal ProjectItemEnum(Repository oRepos, IntPtr tQueryHandle)
        {
            m_oRepository = oRepos;
            // The copy keeps this enumerator's position apart from other enumerators over the same
            // collection and is this object's to destroy; the caller's handle stays with its
            // ProjectItems.
            m_tQueryHandle = SDK.PCM_CopyStreamTypesHandle(tQueryHandle);
            oRepos.Connection.HandleExceptions();
            m_oCurrent = null;
        }

        ~ProjectItemEnum()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeated calls do nothing, and zeroing the handle means it is destroyed
        /// at most once; disposal and finalization share this path.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (!m_bDisposed)
            {
                if (m_tQueryHandle != IntPtr.Zero)
                {
                    SDK.PCM_DestroyStreamTypesHandle(m_tQueryHandle);
                    m_tQueryHandle = IntPtr.Zero;
                }
                m_bDisposed = true;
            }
        }

        public object Current
        {
            get
            {
                // Reading Current before any MoveNext fetches the first item; if the query is
                // empty it stays null.
                if (m_oCurrent == null)
                {
                    MoveNext();
                }
                return m_oCurrent;
            }
        }

        public bool MoveNext()
        {
            SDK.TStreamType tItem = new SDK.TStreamType();
            SDK.TPCMReturnCode tResult;
            // A null current item means nothing has been read yet or Reset ran, so the walk starts
            // from the first item; otherwise the copied query's cursor advances.
            if (m_oCurrent == null)
            {
                tResult = SDK.PCM_GetFirstStreamType(m_oRepository.Connection.Handle, m_tQueryHandle, ref tItem);
            }
            else
            {
                tResult = SDK.PCM_GetNextStreamType(m_oRepository.Connection.Handle, m_tQueryHandle, ref tItem);
            }
            m_oRepository.Connection.HandleExceptions();

            // Any other return code ends the walk and leaves the last item as Current.
            if (tResult == SDK.TPCMReturnCode.pcmSuccess)
            {
                // Only the id is taken from the native record; the item object itself is built by
                // the repository.
                m_oCurrent = m_oRepository.ProjectItemById(tItem.nId);
                return true;
            }
            return false;
        }

        public void Reset()
        {
            // The next MoveNext restarts from the first item.
            m_oCurrent = null;
        }
    }

    /// <summary>
    /// Project items under a parent item, at the top level of a repository, or linked to a
    /// changeset, selected by TStreamDataGetOption flags.
    /// </summary>
    public class ProjectItems : IEnumerable, IDisposable
    {
        private Repository m_oRepository;
        protected internal ProjectItem m_oParent;
        private Changeset m_oChangeset;
        private uint m_nFlags;
        private uint m_nRecurseFlags;
        private IntPtr m_tQueryHandle;
        private bool m_bDisposed;

        protected internal ProjectItems(Repository oRepos, uint nFlags, uint nRecurseFlags)
        {
            m_oRepository = oRepos;
            m_nFlags = nFlags;
            m_nRecurseFlags = nRecurseFlags;
        }

        protected internal ProjectItems(ProjectItem oParent, uint nFlags, uint nRecurseFlags)
        {
            m_oParent = oParent;
            m_oRepository = oParent.Repository;
            m_nFlags = nFlags;
            m_nRecurseFlags = nRecurseFlags;
        }

        /// <summary>
        /// A changeset collection leaves both flag sets at 0, since GetQueryHandle does not pass
        /// them for this case.
        /// </summary>
        internal ProjectItems(Changeset oChangeset)
        {
            m_oChangeset = oChangeset;
            m_oRepository = oChangeset.Stream.Repository;
        }

        ~ProjectItems()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (!m_bDisposed)
            {
                if (m_tQueryHandle != IntPtr.Zero)
                {
                    SDK.PCM_DestroyStreamTypesHandle(m_tQueryHandle);
                    m_tQueryHandle = IntPtr.Zero;
                }
                m_bDisposed = true;
            }
        }

        /// <summary>The repository of the items.</summary>
        public virtual Repository Repository
        {
            get { return m_oRepository; }
        }

        /// <summary>The parent item, or null.</summary>
        public ProjectItem Parent
        {
            get { return m_oParent; }
        }

        /// <summary>Id of the parent item, 0 at the top level.</summary>
        public uint ParentId
        {
            // A collection built from a repository has no parent, so its child query is made with
            // parent id 0.
            get { return (m_oParent != null) ? m_oParent.Id : 0; }
        }

        /// <summary>Returns the item with this id, or null.</summary>
        public ProjectItem ById(uint nId)
        {
            // Each call runs the query walk again through a fresh enumerator and returns the first
            // match; foreach disposes the enumerator, releasing its copied handle, even on an
            // early return.
            foreach (ProjectItem oItem in this)
            {
                if (oItem.Id == nId)
                {
                    return oItem;
                }
            }
            return null;
        }

        public IEnumerator GetEnumerator()
        {
            return new ProjectItemEnum(Repository, GetQueryHandle());
        }

        /// <summary>The native query, made on first use.</summary>
        protected internal IntPtr GetQueryHandle()
        {
            // After disposal the handle is not rebuilt, so enumeration fails instead.
            if (m_bDisposed)
            {
                throw new ObjectDisposedException(ToString());
            }
            if (m_tQueryHandle == IntPtr.Zero)
            {
                // A changeset collection lists the items linked to that changeset; any other lists
                // the children of ParentId selected by the filter and recursion flags.
                if (m_oChangeset != null)
                {
                    m_tQueryHandle = SDK.PCM_CreateChangesetStreamTypesHandle(Repository.Connection.Handle, Repository.Id, m_oChangeset.Id);
                }
                else
                {
                    m_tQueryHandle = SDK.PCM_CreateChildStreamTypesHandle(Repository.Connection.Handle, Repository.Id, ParentId, m_nFlags, m_nRecurseFlags);
                }
                Repository.Connection.HandleExceptions();
            }
            return m_tQueryHandle;
        }
    }
}
