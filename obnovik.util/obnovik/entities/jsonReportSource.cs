/*
 * Holds one registered report source: its file, lookup key, model and parallel attribute lists.
 */
using System.Collections;

namespace obnovik.entities {
	public class jsonReportSource {
		public string	sourceType;
		public string	fileName;
		public string	targetSource;
		public string	modelName;

		public ArrayList	attributeLabels;
		public ArrayList	attributeTypes;
	}
}
