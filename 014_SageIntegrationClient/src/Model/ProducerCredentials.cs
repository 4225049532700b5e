/*
 * The users a producer (this machine's service) accepts for a product and dataset, each with the
 * Digest hash of their password; ClientManager serves them.
 */
namespace Sage.Integration.Client.Model
{
  public interface IProducerManagementService
  {
    string Product { get; set; }
    string CompanyDataset { get; set; }
    IProducerUserCredentialsCollection Users { get; }
  }

  public interface IProducerUserCredentialsCollection
  {
    IProducerUserCredentials Find(string product, string companyDataset, string username);
  }

  public interface IProducerUserCredentials
  {
    string Username { get; }

    /// <summary>
    /// MD5 hex of "username:sdata:password" (the Digest A1 of the realm "sdata").
    /// </summary>
    string Hash { get; }
  }
}
