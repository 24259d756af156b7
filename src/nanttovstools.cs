using System.ComponentModel;
using System.Text.RegularExpressions;
using EA.FrameworkTasks;
using System.Collections.Generic;

namespace DRASANEX.nantToVSTools {
	/// <summary>
	/// Value type, so each assignment or collection read yields a copy; a property set on such a
	/// copy does not change the stored entry.
	/// </summary>
	public struct switchInfo {
		Regex   mySwitch;
		string  myTypeSpec;
		string  myXMLName;
		string  myXMLResultString;
		bool    mySetOnce;
		bool    myMatchOnce;

		/// <summary>
		/// Stores the arguments as given, without checks; a null Switch is kept and only fails when
		/// matched against.
		/// </summary>
		public switchInfo ( Regex Switch, string TypeSpec, string XMLName, string XMLResultString, bool SetOnce, bool MatchOnce ) {
			mySwitch            = Switch;
			myTypeSpec          = TypeSpec;
			myXMLName           = XMLName;
			myXMLResultString   = XMLResultString;
			mySetOnce           = SetOnce;
			myMatchOnce         = MatchOnce;
		}

		public Regex  Switch {
			get { return mySwitch; }
			set { mySwitch = value; }
		}

		public string XMLName {
			get { return myXMLName; }
			set { myXMLName = value; }
		}

		public string TypeSpec {
			get { return myTypeSpec; }
			set { myTypeSpec = value; }
		}

		public string XMLResultString {
			get { return myXMLResultString; }
			set { myXMLResultString = value; }
		}

		public bool SetOnce {
			get { return mySetOnce; }
			set { mySetOnce = value; }
		}

		public bool MatchOnce {
			get { return myMatchOnce; }
			set { myMatchOnce = value; }
		}
	}

	public class CustomBuildStepInfo {
		public string Command = string.Empty;
		public string Outputs = string.Empty;
		public string Description = string.Empty;
		public List<string> Dependencies;

		/// <summary>
		/// Dependencies starts as an empty list so callers can add to it at once; being a public
		/// field, it can still be reassigned to null.
		/// </summary>
		public CustomBuildStepInfo() {
			Dependencies = new List<string>();
		}

	}

	public class CustomRulesInfo {
		/// <summary>
		/// Every field starts empty rather than null.
		/// </summary>
		public string DisplayName = string.Empty;
		public string ToolName = string.Empty;
		public string PropFile = string.Empty;
		public string TargetsFile = string.Empty;
		public string SchemaFile = string.Empty;
		public string Extensions = string.Empty;
	}

}
