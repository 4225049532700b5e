/*
 * The credentials a consumer (a client product and dataset user) keeps for each producer it
 * calls; SDataRequest.FindCredentials reads them.
 */
namespace Sage.Integration.Client.Model
{
  public interface IConsumerManagementService
  {
    string Product { get; }
    string CompanyDataset { get; }
    string Username { get; }
    IConsumerUserCredentialsCollection Users { get; }
  }

  public interface IConsumerUserCredentialsCollection
  {
    IConsumerUserCredentials Find(string product, string companyDataset, string username, string producerProduct, string producerCompanyDataset);
  }

  public interface IConsumerUserCredentials
  {
    string ProducerUsername { get; }

    /// <summary>
    /// Scrambled; Scrambler.Unscramble gives the password.
    /// </summary>
    string ProducerPassword { get; }
  }
}
