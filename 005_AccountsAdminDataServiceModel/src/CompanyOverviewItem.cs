/*
 * Pairs a title with a sequence of OverviewItem entries.
 */
using System.Collections.Generic;

namespace AccountsAdminDataService.Model
{
    public class CompanyOverviewItem: ModelItemBase
{





        public string Title { get; set; }
        /// <summary>
        /// Stays null until set.
        /// </summary>
        public IEnumerable<OverviewItem> Items { get; set; }

    }
}
