/*
 * Describes a company by name and path, and overrides PersistsSelection to return true.
 */
using System;

namespace AccountsAdminDataService.Model
{
    public class CompanyItem:ModelItemBase
{
    public CompanyItem() :base()
    {
    }
    public String CompanyName { get; set; }
    public String Path { get; set; }

    public override bool  PersistsSelection
    {
        get
        {
 	        return true;
        }
    }
}
}
