namespace MeltaTra.Client
{
    using System.Collections;

    /// <summary> Represents the collection of streams of a repository. </summary>
    public class Streams : IEnumerable
    {
        Repository m_oRepository;

        internal Streams(Repository oRepos)
        {
            m_oRepository = oRepos;
        }

        /// <summary> Returns an enumerator for iterating through the members of the collection. </summary>
        public IEnumerator GetEnumerator()
        {
            return m_oRepository.StreamArray.GetEnumerator();
        }

        /// <summary> Accesses the Stream with the specified stream ID. </summary>
        public Stream ById(uint nId)
        {
            foreach (Stream oStream in this)
            {
                if (oStream.Id == nId)
                {
                    return oStream;
                }
            }
            return null;
        }

        /// <summary> Accesses the Stream with the specified name. </summary>
        public Stream ByName(string strName)
        {
            foreach (Stream oStream in this)
            {
                if (oStream.Name == strName)
                {
                    return oStream;
                }
            }
            return null;
        }

        /// <summary> Returns the stream with the specified name</summary>
        public Stream this[string strName]
        {
            get { return ByName(strName); }
        }
    }
}
