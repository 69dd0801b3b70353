using System;

namespace MeltaTra.Client
{
    /// <summary>
    /// An item of the project tree of a repository: a project folder, project, version, version
    /// folder, feature, task folder, task or release.
    /// </summary>
    public class ProjectItem
    {
        internal SDK.TStreamType m_tItem;
        private Project m_oProject;
        private Version m_oVersion;
        private ProjectItem m_oParent;

        internal ProjectItem(SDK.TStreamType tItem, Project oProject, Version oVersion, ProjectItem oParent)
        {
            m_tItem = tItem;
            m_oProject = oProject;
            m_oVersion = oVersion;
            m_oParent = oParent;
        }

        #region Class properties

        /// <summary>Id of this item.</summary>
        public uint Id
        {
            get { return m_tItem.nId; }
        }

        /// <summary>Name of this item.</summary>
        public string Name
        {
            get { return m_tItem.pszName; }
        }

        /// <summary>Id of the stream of this item, 0 if it has none.</summary>
        public uint StreamId
        {
            get { return m_tItem.nStreamId; }
        }

        /// <summary>The parent item, or null for a top level item.</summary>
        public ProjectItem Parent
        {
            get { return m_oParent; }
        }

        /// <summary>The project this item belongs to.</summary>
        public Project Project
        {
            get { return GetProject; }
        }

        /// <summary>The version this item belongs to.</summary>
        public Version Version
        {
            get { return GetVersion; }
        }

        /// <summary>The repository of this item.</summary>
        public Repository Repository
        {
            get { return GetRepository; }
        }

        public virtual Project GetProject
        {
            get { return m_oProject; }
        }

        public virtual Version GetVersion
        {
            get { return m_oVersion; }
        }

        /// <summary>Taken from the parent, or else from the project.</summary>
        public virtual Repository GetRepository
        {
            get
            {
                if (m_oParent != null)
                    return m_oParent.GetRepository;
                if (m_oProject != null)
                    return m_oProject.GetRepository;
                return null;
            }
        }

        /// <summary>Versions under this item.</summary>
        public Versions Versions
        {
            get { return new Versions(this); }
        }

        /// <summary>Version folders under this item.</summary>
        public VersionFolders VersionFolders
        {
            get { return new VersionFolders(this); }
        }

        /// <summary>Features under this item.</summary>
        public Features Features
        {
            get { return new Features(this); }
        }

        #endregion

        #region Class methods

        /// <summary>Children of this item.</summary>
        /// <param name="nFilterFlags">Flags to filter the type of items returned.</param>
        /// <param name="nRecurseFlags">Flags to specify which items are part of the recursion.</param>
        public ProjectItems Children(uint nFilterFlags, uint nRecurseFlags)
        {
            return new ProjectItems(this, nFilterFlags, nRecurseFlags);
        }

        #endregion
    }
}
