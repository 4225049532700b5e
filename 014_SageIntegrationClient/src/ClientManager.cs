/*
 * Gives the services of this machine's credential store: the file Sage.SData.Users in
 * Configuration.SettingsFolder, an XML list of
 *   <user product="..." companyDataset="..." username="..." hash="MD5 hex of username:sdata:password" />
 * under a <users> element. A user is added by adding such a line. F holds the whole store as text,
 * so the primary server can hand it to the servers that register with it.
 */
namespace Sage.Integration.Client
{
  using System;
  using System.IO;
  using System.Xml;
  using Sage.Common.Syndication;
  using Sage.Integration.Client.Model;

  public class ClientManager : IServiceProvider, IDisposable
  {
    public const string UsersFileName = "Sage.SData.Users";

    private string _strProduct;
    private string _strCompanyDataset;
    private string _strUsername;

    public ClientManager(string product, string companyDataset, string username)
    {
      _strProduct = product;
      _strCompanyDataset = companyDataset;
      _strUsername = username;
    }

    private static string UsersFile
    {
      get { return Path.Combine(Configuration.SettingsFolder, UsersFileName); }
    }

    /// <summary>
    /// The credential store as text; null when there is none.
    /// </summary>
    public static string F
    {
      get { return File.Exists(UsersFile) ? File.ReadAllText(UsersFile) : null; }
      set { File.WriteAllText(UsersFile, value); }
    }

    public object GetService(Type serviceType)
    {
      if (serviceType == typeof(IProducerManagementService))
        return new ProducerManagementService(_strProduct, _strCompanyDataset);
      return null;
    }

    public void Dispose()
    {
    }

    private class ProducerManagementService : IProducerManagementService, IProducerUserCredentialsCollection
    {
      private string _strProduct;
      private string _strCompanyDataset;

      public ProducerManagementService(string product, string companyDataset)
      {
        _strProduct = product;
        _strCompanyDataset = companyDataset;
      }

      public string Product
      {
        get { return _strProduct; }
        set { _strProduct = value; }
      }

      public string CompanyDataset
      {
        get { return _strCompanyDataset; }
        set { _strCompanyDataset = value; }
      }

      public IProducerUserCredentialsCollection Users
      {
        get { return File.Exists(UsersFile) ? this : null; }
      }

      public IProducerUserCredentials Find(string product, string companyDataset, string username)
      {
        XmlDocument document = new XmlDocument();
        document.Load(UsersFile);

        foreach (XmlElement user in document.DocumentElement.GetElementsByTagName("user"))
        {
          if (String.Equals(user.GetAttribute("product"), product, StringComparison.InvariantCultureIgnoreCase) &&
              String.Equals(user.GetAttribute("companyDataset"), companyDataset ?? String.Empty, StringComparison.InvariantCultureIgnoreCase) &&
              String.Equals(user.GetAttribute("username"), username, StringComparison.InvariantCultureIgnoreCase))
            return new UserCredentials(user.GetAttribute("username"), user.GetAttribute("hash"));
        }

        return null;
      }
    }

    private class UserCredentials : IProducerUserCredentials
    {
      private string _strUsername;
      private string _strHash;

      public UserCredentials(string username, string hash)
      {
        _strUsername = username;
        _strHash = hash;
      }

      public string Username
      {
        get { return _strUsername; }
      }

      public string Hash
      {
        get { return _strHash; }
      }
    }
  }
}
