using System.Collections;

#if !EXPORTED
using MeltaTra.SDK;
#endif

namespace MeltaTra.Client
{
	/// <summary>
	/// Summary description for Workspaces.
	/// </summary>
	public class Workspaces : IEnumerable
  {
    // Constructors
    protected internal Workspaces(Repository oRepos)
    {
      m_oRepos = oRepos;
    }

    public IEnumerator GetEnumerator()
    {
      return m_oRepos.WorkspaceArray.GetEnumerator();
    }

    public int Count
    {
      get { return m_oRepos.WorkspaceArray.Count; }
    }

    // private members
    private Repository m_oRepos;
  }
}
