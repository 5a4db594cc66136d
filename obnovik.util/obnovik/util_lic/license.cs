using System;
using System.Collections;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.DirectoryServices;
using System.Xml;
using System.IO;
using System.Runtime.CompilerServices;
using obnovik.util;

namespace obnovik.util_lic
{
	/// <summary>
	/// Reads the single license file under a program path into a serial, a customer name and a
	/// table of licenseModule objects keyed by module name, and checks Active Directory group
	/// membership. When the file is found but can't be used, the module table is null. When there
	/// is no file, several files, or the folder can't be listed, the table is left empty.
	/// </summary>
	public class license
	{
		private string _serial;
		private string _customerName;
		private Hashtable _licenseModules;
		private string cnsess;

    [MethodImpl(MethodImplOptions.NoInlining)] 
    public static string version()
    {
      return("6.2.0");
    }

    [MethodImpl(MethodImplOptions.NoInlining)] 
    public license(string sess, string path)
    {
      string[] files = null;
      _serial = null;
      _customerName = null;
      _licenseModules = new Hashtable();
      cnsess = sess;
		
      try
			{
				// Exactly one file matching obnovik_*.xml in the license subfolder is accepted.
				// Both zero and several matches stop here and leave the module table empty.
				files = Directory.GetFiles(path + "/license", "obnovik_*.xml");
			}
			catch(Exception e)
			{
				Log.TextBox(cnsess, Log.E, "ERROR: Invalid license file! " + e.ToString());
				Log.Trace(cnsess, "ERROR: Invalid license file! " + e.ToString());
				return;
			}
      if (files.Length > 1)
      {
        Log.TextBox(cnsess, Log.E, "ERROR: Multiple license files found! Please keep only one valid license file.");
        Log.Trace(cnsess, "Multiple license files found!");
        return;
      }
      if (files.Length == 0)
      {
        Log.TextBox(cnsess, Log.E, "ERROR: No license file found! Please check your product documentation and contact support for valid license file.");
        Log.Trace(cnsess, "No license file found!");
        return;
      }
			
      try
      {
				
        String file = files[0];

        // The file is read as a DES-encrypted stream with a fixed key and IV. The decrypted text
        // must be the XML document.
        SymmetricAlgorithm des = new DESCryptoServiceProvider();
        des.Key = Encoding.ASCII.GetBytes("CHANGEME");
        des.IV = Encoding.ASCII.GetBytes("CHANGEME");
        FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);

        ICryptoTransform transform = des.CreateDecryptor();
        CryptoStream cryptoStream = new CryptoStream(fileStream, transform, CryptoStreamMode.Read);

        StreamReader crsr = new StreamReader(cryptoStream);
				
        XmlDocument xmlDoc = new XmlDocument(); 
        // With no resolver, external DTDs and entities referenced by the document are not fetched
        // while loading.
        xmlDoc.XmlResolver = null;
				try {
					xmlDoc.Load(crsr);
				} catch(Exception) {
					_licenseModules = null;
					return;
				}
				
				
        _licenseModules = new Hashtable();

        XmlNodeList elemList = xmlDoc.GetElementsByTagName("LICENSE");
        // A missing LICENSE element makes elemList[0] null. The resulting exception reaches the
        // outer catch and the whole file is rejected.
        _serial = elemList[0].InnerXml;

        elemList = xmlDoc.GetElementsByTagName("CUSTOMER");
        if (elemList.Count != 0)
        {
          XmlNode customerNode = elemList[0];
          if (customerNode.HasChildNodes)
          {
            // If CUSTOMER has several MODULENAME children, the last one wins.
            for (int ci = 0; ci < customerNode.ChildNodes.Count; ci++)
            {
              if (customerNode.ChildNodes[ci].Name.Equals("MODULENAME"))
              {
                _customerName = customerNode.ChildNodes[ci].InnerText;
              }
            }
          }
        }

        elemList = xmlDoc.GetElementsByTagName("MODULE");
        for (int i = 0; i < elemList.Count; i++)
        { 
          XmlNode nd = elemList[i];
          string moduleVersion = null, moduleName = null, paidStatus = null, endTime = null;
          ArrayList graphCsv = new ArrayList();
          string httpUrl = null;
          
          bool hasChildren = nd.HasChildNodes;
          if (hasChildren)
          {
            // Children are matched by exact, case-sensitive name, and unknown ones are ignored. A
            // repeated tag overwrites the earlier value, except CSV, where every occurrence is
            // kept in document order.
            for (int ii = 0; ii < nd.ChildNodes.Count; ii++)
            {
              bool isMatch = nd.ChildNodes[ii].Name.Equals("MODULENAME");
             if (isMatch)
              {
                moduleName = nd.ChildNodes[ii].InnerText;
                continue;
              }
              isMatch = nd.ChildNodes[ii].Name.Equals("VERSION");
              if (isMatch)
              {
                moduleVersion = nd.ChildNodes[ii].InnerText;
                continue;
              }
              isMatch = nd.ChildNodes[ii].Name.Equals("SERVICE");
              if (isMatch)
              {
                paidStatus = nd.ChildNodes[ii].InnerText;
                continue;
              }
              isMatch = nd.ChildNodes[ii].Name.Equals("MODULEENDDATE");
              if (isMatch)
              {
                endTime = nd.ChildNodes[ii].InnerText;
                continue;
              }

              isMatch = nd.ChildNodes[ii].Name.Equals("CSV");
              if (isMatch)
              {
                graphCsv.Add(nd.ChildNodes[ii].InnerText);
                continue;
              }
              isMatch = nd.ChildNodes[ii].Name.Equals("HTTP_URL");
              if (isMatch)
              {
                httpUrl = nd.ChildNodes[ii].InnerText;
                continue;
              }
             }
          }
          else continue;
         
          licenseModule module = new licenseModule(cnsess, httpUrl, moduleName, moduleVersion, paidStatus, graphCsv, endTime);
          // A module with no MODULENAME makes the key null, so the Hashtable throws and the outer
          // catch rejects the file. A repeated name discards every module read so far, not just
          // the duplicate.
          if (_licenseModules.ContainsKey(moduleName))
          {
            Log.TextBox(cnsess, Log.E, "ERROR: Found more than one license for module "+moduleName+" in license file.");
            Log.Error(cnsess, "Found more than one license for module "+moduleName+" in license file.");
            _licenseModules = null;
            return;
          }
          else _licenseModules.Add(moduleName, module);
        }
      }
      catch(Exception e)
      {
        Log.TextBox(cnsess, Log.E, "ERROR: Invalid license file! "+e.ToString());
        Log.Error(cnsess, "ERROR: Invalid license file! "+e.ToString());
        _licenseModules = null;
      }
    }


    [MethodImpl(MethodImplOptions.NoInlining)] 
    public string getSerial() { return _serial; }

    [MethodImpl(MethodImplOptions.NoInlining)] 
    public string getCustomerName() { return _customerName; }

    [MethodImpl(MethodImplOptions.NoInlining)] 
    public licenseModule getLicenseModule(string name)
    {
      // Throws if the file was rejected and the table is null. Callers must check
      // getLicenseModules() first.
      if (_licenseModules.ContainsKey(name))
      {
        return (licenseModule) _licenseModules[name];
      }
      else return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] 
    public Hashtable getLicenseModules()
    {
      return _licenseModules;
    }

    /// <summary>
    /// Escapes the characters that are special in an LDAP filter value as a backslash and two hex
    /// digits, so a name can't alter the filter. For example, "a*b" becomes "a\2ab". A null input
    /// returns null, which appends as nothing.
    /// </summary>
    private static string escapeLdapFilter(string value)
    {
      if (value == null) return null;
      StringBuilder sb = new StringBuilder();
      foreach (char ch in value)
      {
        switch (ch)
        {
          case '\\': sb.Append("\\5c"); break;
          case '*': sb.Append("\\2a"); break;
          case '(': sb.Append("\\28"); break;
          case ')': sb.Append("\\29"); break;
          case '\0': sb.Append("\\00"); break;
          default: sb.Append(ch); break;
        }
      }
      return sb.ToString();
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)] 
    public void checkAdPermissions(Hashtable adGroupMembership, string AdDomain)
    {
      // Any domain string that starts with "LOCAL", in any case, is rejected.
      bool isLocal = (AdDomain.ToUpper().IndexOf("LOCAL") == 0);
          
      if (isLocal)
      {
        Log.TextBox(cnsess, Log.E, "ERROR: Local accounts are not supported. Please configure an Active Directory domain.");
        Log.Error(cnsess, "Local accounts are not supported.");
        return;
      }

      string sid = null;

      try
      {
        System.Security.Principal.WindowsIdentity curUser =
          System.Security.Principal.WindowsIdentity.GetCurrent();

        System.Security.Principal.NTAccount acc =
            new System.Security.Principal.NTAccount(curUser.Name);
            
        sid = acc.Translate(typeof(System.Security.Principal.SecurityIdentifier)).ToString();
      }
      catch(Exception e)
      {
        Log.TextBox(cnsess, Log.E, "ERROR: No AD (Active Directory) support. Please contact support.");
        Log.Error(cnsess, "No AD (Active Directory) support.\n"+e.ToString());
        return;
      }

      // The keys are copied first because setting a value in adGroupMembership while enumerating
      // its Keys would invalidate the enumerator. Values are only ever set to true, so the caller
      // must supply the starting values.
      ArrayList adGroups = new ArrayList(adGroupMembership.Keys);

      for (int i = 0; i < adGroups.Count; ++i)
      {
        try
        {
          string searchString = (string)adGroups[i];

          DirectoryEntry searchRoot = null;
          SearchResult result = null;

          try
          {
            searchRoot = new DirectoryEntry(AdDomain);
            DirectorySearcher search = new DirectorySearcher("(&(ObjectClass=group)(SAMAccountName="+escapeLdapFilter(searchString)+"))");
            search.SearchRoot = searchRoot;
            search.SearchScope = SearchScope.Subtree;
            result = search.FindOne();          
          }
          catch(Exception e)
          {
            Log.TextBox(cnsess, Log.E, "No permission or invalid Active Directory Domain name: "+AdDomain);
            Log.Error(cnsess, "No permission or invalid Active Directory Domain name '"+AdDomain+"'\n"+e.ToString());
            // A failed search for one group ends the whole check, and later groups keep their
            // starting values. Other errors for a group are caught below, and the loop moves on.
            return;
          }

          if (result != null)
          {
            DirectoryEntry group=result.GetDirectoryEntry();

            IEnumerable members= group.Invoke("Members", null) as IEnumerable;

            foreach(object member in members)
            {
              DirectoryEntry memberEntry = new DirectoryEntry(member);
				
              PropertyCollection prps = memberEntry.Properties;

              bool memberOfModule = false;

              foreach( PropertyValueCollection prp in prps)
              {
                // The property name is compared in both spellings because either casing is
                // accepted here.
                bool isMatch = prp.PropertyName.Equals("ADsPath") || prp.PropertyName.Equals("adspath");

                if (isMatch)
                {
                  string val=prp.Value.ToString();
                  if (val.Equals(sid))
                  {
                    adGroupMembership[adGroups[i]] = true;
                    memberOfModule = true;
                    break;
                  }
                }
              }

              if (memberOfModule) 
              {
                break; // no need to check any other account attributes
              }
            }
          }
        }
        catch(Exception ex)
        {
          Log.TextBox(cnsess, Log.E, "ERROR: Access problem with user group '"+(string)adGroups[i]+"'");
          Log.Error(cnsess, "ERROR: Access problem with user group '"+(string)adGroups[i]+"'\n"+ex.ToString());
        }
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] 
    public void checkAdPermissions(string userName, Hashtable adGroupMembership, string AdDomain)
    {
      // Same check for a named user rather than the current process identity. A member also
      // matches on the user's ADsPath when that could be read.
      string sid=null, adsPath=null;

      bool isLocal = (AdDomain.ToUpper().IndexOf("LOCAL") == 0);
      
      if (isLocal)
      {
        Log.TextBox(cnsess, Log.E, "ERROR: Local accounts are not supported. Please configure an Active Directory domain.");
        Log.Error(cnsess, "Local accounts are not supported.");
        return;
      }

      try
      {
        DirectoryEntry userRoot = new DirectoryEntry(AdDomain);
        DirectorySearcher userSearch = new DirectorySearcher(userRoot);
        userSearch.Filter = "(&(ObjectClass=user)(sAMAccountName=" + escapeLdapFilter(userName) + "))";
        userSearch.PropertiesToLoad.Add("objectSid");
        userSearch.PropertiesToLoad.Add("ADsPath");
        userSearch.PropertiesToLoad.Add("distinguishedName");

        SearchResult userResult = null;
        using (SearchResultCollection res = userSearch.FindAll())
        {
          // The first match is used. If no account matches, adsPath stays null and only the SID
          // comparison applies.
          if (res.Count > 0)
          {
            userResult = res[0];
          }
        }
        if (userResult != null)
        {
          adsPath = userResult.Properties["ADsPath"][0].ToString();
        }
      }
      catch(Exception e)
      {
        Log.TextBox(cnsess, Log.E, "ERROR: Problem reading the user account from Active Directory: "+e.ToString());
        Log.Error(cnsess, "ERROR: Problem reading the user account from Active Directory: "+e.ToString());
        return;
      }

      try
      {
        System.Security.Principal.NTAccount acc =
            new System.Security.Principal.NTAccount(userName);
            
        sid = acc.Translate(typeof(System.Security.Principal.SecurityIdentifier)).ToString();
      }
      catch(Exception e)
      {
        Log.TextBox(cnsess, Log.E, "ERROR: No AD (Active Directory) support. Please contact support.");
        Log.Error(cnsess, "No AD (Active Directory) support.\n"+e.ToString());
        return;
      }

      ArrayList adGroups = new ArrayList(adGroupMembership.Keys);

      for(int i = 0; i < adGroups.Count; ++i)
      {
        try {
          string searchString = (string)adGroups[i];

          DirectoryEntry searchRoot = null;
          SearchResult result = null;

          try
          {
            searchRoot = new DirectoryEntry(AdDomain);
            DirectorySearcher search = new DirectorySearcher("(&(ObjectClass=group)(SAMAccountName="+escapeLdapFilter(searchString)+"))");
            search.SearchRoot = searchRoot;
            search.SearchScope = SearchScope.Subtree;
            result = search.FindOne();          
          }
          catch(Exception e)
          {
            Log.TextBox(cnsess, Log.E, "No permission or invalid Active Directory Domain name: "+AdDomain);
            Log.Error(cnsess, "No permission or invalid Active Directory Domain name '"+AdDomain+"'\n"+e.ToString());
            return;
          }

          if (result != null)
          {
            DirectoryEntry group=result.GetDirectoryEntry();

            IEnumerable members= group.Invoke("Members", null) as IEnumerable;

            foreach(object member in members)
            {
              DirectoryEntry memberEntry = new DirectoryEntry(member);
				
              PropertyCollection prps = memberEntry.Properties;

              bool memberOfModule = false;
              bool propertiesRead = true;
              
              try
              {
                foreach( PropertyValueCollection prp in prps)
                {
                  bool isMatch = prp.PropertyName.Equals("ADsPath") || prp.PropertyName.Equals("adspath");

                  if (isMatch)
                  {
                    string val=prp.Value.ToString();
                    if (val.Equals(sid) || (adsPath != null && val.Equals(adsPath)))
                    {
                      adGroupMembership[adGroups[i]] = true;
                      memberOfModule = true;
                      break;
                    }
                  }
                }
              }
              catch(Exception)
              {
                propertiesRead = false;
              }

              // Fallback for members whose properties can't be enumerated: a name of the form
              // "CN=<value>" matches when <value> equals the SID. A name shorter than three
              // characters throws here, which abandons the remaining members of this group.
              if (!propertiesRead && memberEntry.Name.Substring(0, 3).ToUpper().Equals("CN="))
              {
                if (memberEntry.Name.Substring(3).Equals(sid))
                {
                  adGroupMembership[adGroups[i]] = true;
                  memberOfModule = true;
                }
              }

              if (memberOfModule) 
              {
                break; // no need to check any other account attributes
              }
            }
          }
        }
        catch(Exception ex)
        {
          Log.TextBox(cnsess, Log.E, "ERROR: Access problem with user group '"+(string)adGroups[i]+"'");
          Log.Error(cnsess, "ERROR: Access problem with user group '"+(string)adGroups[i]+"'\n"+ex.ToString());
        }
      }

      bool hasAnyRight = false;
      
      // Every value must be a bool, because a null or other type throws on the cast. An empty
      // group table also ends in the "no rights" message.
      for (int i = 0; i < adGroups.Count; ++i)
      {
        if ((bool)adGroupMembership[adGroups[i]])
        {
          hasAnyRight = true;
          break;
        }
      }

      if (!hasAnyRight)
      {
        Log.TextBox(cnsess, Log.E, "You don't have user rights for anything. Please check your permissions.");
        Log.Error(cnsess, "You don't have user rights for anything. Please check your permissions.");
      }
    }
  }
}
