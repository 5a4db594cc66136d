/*
 * Holds an attribute name with a boolean filter flag as a data-contract record whose public fields
 * are what the serializers read and write.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace obnovik.util{
	[Serializable]
	[DataContract]
	public class attributeFilter {
		[DataMember]
		public String attributeName;
		[DataMember]
		public bool filter;
		/// <summary>
		/// Leaves attributeName null and filter false.
		/// </summary>
		public attributeFilter() {
		}
		public attributeFilter(String _attributeName, bool _filter)	{
			attributeName = _attributeName;
			filter = _filter;
		}
		
		//getters
		public String getAttributeName() {
			return attributeName;
		}
		public bool getFilter() {
			return filter;
		}		
	} // end attributeFilter
}
