/*
 * Describes a named custom stream with its data type, the model instances it uses, a privilege
 * level and a status, all as public data-contract fields with plain getters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace obnovik.util{
	[Serializable]
	[DataContract]
	public class customStreamCfg {
		[DataMember]
		public String name;
		[DataMember]
		public String dataType;
		[DataMember]
		public List<modelInstance> modelInstanceList;
		[DataMember]
		public int privilegeLevel;		
		[DataMember]
		public String status;
		
	//constructor
		public customStreamCfg(String _name, String _dataType, List<modelInstance> _modelInstanceList, int _privilegeLevel, String _status)	{
			name = _name;
			dataType = _dataType;
			modelInstanceList = _modelInstanceList;		
			privilegeLevel = _privilegeLevel;		
			status = _status;		
		}
		
		//getters
		public String getName() {
			return name;
		}
		public String getDataType() {
			return dataType;
		}
		public int getPrivilegeLevel() {
			return privilegeLevel;
		}		
		public String getStatus() {
			return status;
		}		
		/// <summary>
		/// Returns the live list, not a copy, so callers that edit it change this configuration.
		/// </summary>
		public List<modelInstance> getModelInstanceList() {
			return modelInstanceList;
		}
	} // end customStreamCfg
}
