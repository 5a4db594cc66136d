/*
 * Carries a model name, its list of user privileges and an OData publishing flag as a data
 * contract; the constructor fills all three and getters return them unchanged.
 */
using System.Collections.Generic;
using System.Resources;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Security.Cryptography;

using obnovik.util;

namespace obnovik.entities
{
    [DataContract]
	public class modelViewByUser
	{
		[DataMember] public string modelName;
		[DataMember] public List<userPrivilege> privilegesList;
		[DataMember] public bool ODataPublishing;

        /// <summary>
        /// Static, so it needs no instance; it just passes on util.version().
        /// </summary>
        public static string version (){
            return util.version();
        }

		public modelViewByUser(string n, List<userPrivilege> pl, bool odp)
		{
		    modelName = n;
			// Stores the caller's list reference without copying, so later changes to that list
			// show through getPrivilegesList.
			privilegesList = pl;
			ODataPublishing = odp;
        }

		public string getModelName()
		{
			return modelName;
		}
		
		public List<userPrivilege> getPrivilegesList()
		{
			return privilegesList;
		}
		
		public bool getODataPublishing()
		{
			return ODataPublishing;
		}
    }
}
