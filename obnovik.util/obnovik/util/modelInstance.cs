/*
 * Pairs a model name with a label as a serializable data-contract record.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace obnovik.util{
	[Serializable]
	[DataContract]
	public class modelInstance {
		[DataMember]
		public String modelName;
		[DataMember]
		public String modelLabel;
		/// <summary>
		/// Leaves both fields null until they are assigned through the public fields.
		/// </summary>
		public modelInstance() {
		}
		public modelInstance(String _modelName, String _modelLabel)	{
			modelName = _modelName;
			modelLabel = _modelLabel;
		}
		
		//getters
		public String getModelName() {
			return modelName;
		}
		public String getModelLabel() {
			return modelLabel;
		}	
	} // end modelInstance
}
