// Stand-in for the Windows Search COM API (Microsoft.Search.Interop), which needs Windows. It holds
// only the members that WindowsSearch.WSearchApi uses: the SystemIndex catalog and the user scope
// rules that say which folders it indexes, kept in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Search.Interop
{
    public interface CSearchManager
    {
        ISearchCatalogManager GetCatalog(string pszCatalog);
    }

    public class CSearchManagerClass : CSearchManager
    {
        public ISearchCatalogManager GetCatalog(string pszCatalog)
        {
            if (pszCatalog != SearchCatalog.Name)
            {
                throw new COMException("There is no catalog named " + pszCatalog);
            }

            return SearchCatalog.SystemIndex;
        }
    }

    public interface ISearchCatalogManager
    {
        CSearchCrawlScopeManager GetCrawlScopeManager();
    }

    internal sealed class SearchCatalog : ISearchCatalogManager
    {
        internal static readonly SearchCatalog SystemIndex = new SearchCatalog();

        internal const string Name = "SystemIndex";

        /// <summary>
        /// Folders (paths or file: URLs) whose files are indexed. Windows indexes the users' folders by default.
        /// </summary>
        internal readonly List<string> IncludedFolders = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };

        public CSearchCrawlScopeManager GetCrawlScopeManager()
        {
            return new CSearchCrawlScopeManager(this);
        }
    }

    public class CSearchCrawlScopeManager
    {
        private readonly SearchCatalog catalog;
        private readonly List<KeyValuePair<string, bool>> pendingRules = new List<KeyValuePair<string, bool>>();

        internal CSearchCrawlScopeManager(SearchCatalog catalog)
        {
            this.catalog = catalog;
        }

        /// <summary>
        /// Adds an include (fInclude != 0) or exclude rule for a URL; it takes effect on SaveAll
        /// </summary>
        public void AddUserScopeRule(string pszUrl, int fInclude, int fOverrideChildren, uint fFollowFlags)
        {
            pendingRules.Add(new KeyValuePair<string, bool>(pszUrl, fInclude != 0));
        }

        public void SaveAll()
        {
            foreach (KeyValuePair<string, bool> rule in pendingRules)
            {
                catalog.IncludedFolders.Remove(rule.Key);
                if (rule.Value)
                {
                    catalog.IncludedFolders.Add(rule.Key);
                }
            }

            pendingRules.Clear();
        }
    }
}
