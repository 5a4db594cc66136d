/*
 * Groups a list of instance names under a single model name as a serializable data-contract record
 * with plain getters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace obnovik.util{
	[Serializable]
	[DataContract]
	public class instanceListByModel {
		[DataMember]
		public String modelName;
		[DataMember]
		public List<String> modelInstanceList;
	//constructor
		public instanceListByModel(String _name, List<String> _modelInstanceList)	{
			modelName = _name;
			modelInstanceList = _modelInstanceList;
		}
		
		//getters
		public String getModelName() {
			return modelName;
		}
		public List<String> getModelInstanceList() {
			return modelInstanceList;
		}
	} // end instanceListByModel
}
