/*
 * Keeps project settings in one dictionary, which Load fills from a UTF-8 text file of key=value
 * lines and Save writes back. A key repeated on several lines becomes a string array. Each typed
 * property parses that dictionary on every get and falls back to a default for a missing or
 * unparsable value, and setting the default removes the key. Performance counter definitions are
 * stored as base64 text of binary-serialized arrays, and decoding only binds types the nested
 * binder allows. Path holds the last file loaded or saved, and the parameterless Load and Save
 * reuse it.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;

namespace Brareza.Profiling.Framework {
	public class Project {
		string path;
		/// <summary>
		/// Values are strings, or string arrays for keys that occur more than once or were set
		/// through an array property.
		/// </summary>
		IDictionary namedVariables = new Hashtable();

		public Project() {
		}

		public string Path {
			get { return path; }
			set { path = value; }
		}

		/// <summary>
		/// Parses into a fresh dictionary and only swaps it and the path in once the whole file has
		/// been read. A failure traces the exception, returns false and leaves the previous
		/// settings untouched.
		/// </summary>
		public virtual bool Load(string path) {
			try {
				IDictionary keyValues = new Hashtable();

				using (StreamReader sr = new StreamReader(path, Encoding.UTF8, false)) {
					string line;

					while ((line = sr.ReadLine()) != null) {
						// Splits only at the first '=', so "a=b=c" gives key a and value b=c. A
						// line without '=' becomes a key with an empty value, so a blank line
						// becomes an empty key.
						int pos = line.IndexOf('=');

						if (pos < 0){
							AddVariable(keyValues,line, string.Empty);
						} else{
							AddVariable(keyValues,line.Substring(0, pos), line.Substring(pos + 1));
						}
					}
				}
				this.path = path;
				this.namedVariables = keyValues;
			} catch (Exception x) {
				System.Diagnostics.Trace.WriteLine(x.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// x=1, x=2 and x=3 on three lines become "1", then {"1","2"}, then {"1","2","3"}, keeping
		/// file order.
		/// </summary>
		void AddVariable(IDictionary namedVariables, string key,  string value){
			object existing	= namedVariables[key];
			if (existing == null){
				namedVariables[key] = value;
			}else if (existing is string[]){
				string[] existingArr	= (string[])existing;
				string[] newArr			= new string[existingArr.Length + 1];
				Array.Copy(existingArr, 0, newArr, 0, existingArr.Length);
				newArr[newArr.Length - 1]	= value;
				namedVariables[key]					= newArr;
			}else if (existing is string){
				string[] newArr = new string[2];
				newArr[0]				= (string)existing;
				newArr[1]				= value;
				namedVariables[key]		= newArr;
			}
		}

		public bool Load() {
			if (path == null || path.Length == 0) return false;
			return Load(path);
		}

		/// <summary>
		/// Overwrites the file, writing an array as one key=value line per element. Load rebuilds
		/// such an array, except that a one-element array comes back as a plain string. Entries
		/// follow Hashtable enumeration order, not the order of the loaded file.
		/// </summary>
		public virtual bool Save(string path) {
			try {
				using (StreamWriter sw = new StreamWriter(path, false, Encoding.UTF8)) {
					foreach (DictionaryEntry de in namedVariables) {
						object val = de.Value;
						if(val is string[]){
							foreach(string str in (string[]) val){
								sw.WriteLine(de.Key + "=" + str);
								
							}
						}else{
							sw.WriteLine(de.Key + "=" + de.Value);
						}
					}
				}

				this.path = path;
			} catch (Exception x) {
				System.Diagnostics.Trace.WriteLine(x.ToString());
				return false;
			}

			return true;
		}

		public bool Save() {
			if (path == null || path.Length == 0) return false;

			return Save(path);
		}

		/// <summary>
		/// Setting this replaces the store that every typed property below reads and writes.
		/// </summary>
		public IDictionary NamedVariables {
			get { return namedVariables; }
			set { namedVariables = value; }
		}

		/// <summary>
		/// A missing key gives the shared empty array, and a single string is wrapped in a new
		/// one-element array. A stored array is returned as the same instance, so changing its
		/// elements changes the setting.
		/// </summary>
		public string[] SqlTraceFilters {
			get {
				object val = namedVariables["SqlTraceFilters"];
				if (val == null) return EmptyStrings;
				if (val is string){
					return new string[]{(string) val};
				}else {
					return val as string[];
				}
			}
			set {
				if (value == null) {
					namedVariables.Remove("SqlTraceFilters");
					return;
				}
				namedVariables["SqlTraceFilters"] = value;
			}
		}

		/// <summary>
		/// Returns null when unset; the cast throws if the file listed this key on more than one
		/// line, because the value is then an array.
		/// </summary>
		public string SqlTraceSubstringFilter {
			get { return (string) namedVariables["SqlTraceSubstringFilter"]; }
			set { 
				if (value == null) namedVariables.Remove("SqlTraceSubstringFilter");
				else namedVariables["SqlTraceSubstringFilter"] = value; 
			}
		}

		/// <summary>
		/// -1 means no filter: a missing or unparsable value reads as -1, and assigning exactly -1
		/// removes the key. Text is written by ToString and read by double.Parse, both in the
		/// current culture.
		/// </summary>
		public double SqlTraceDurationFilter {
			get {
				double value;

				if (namedVariables.Contains("SqlTraceDurationFilter")) {
					try {
						value = double.Parse((string) namedVariables["SqlTraceDurationFilter"]);
					} catch {
						value = -1;
					}
				} else {
					value = -1;
				}
				return value;
			}
			set {
				if (value == -1) {
					namedVariables.Remove("SqlTraceDurationFilter");
				} else {
					namedVariables["SqlTraceDurationFilter"] = value.ToString();
				}
			}
		}

		/// <summary>
		/// This is the only flag here that defaults to true, so only false is stored. A missing or
		/// malformed value reads as true.
		/// </summary>
		public bool SqlTraceApplyFilters {
			get {
				bool val;

				if (namedVariables.Contains("SqlTraceApplyFilters")) {
					try {
						val = bool.Parse((string) namedVariables["SqlTraceApplyFilters"]);
					} catch {
						val = true;
					}
				} else {
					val = true;
				}
				return val;
			}
			set {
				if (value) {
					namedVariables.Remove("SqlTraceApplyFilters");
				} else {
					namedVariables["SqlTraceApplyFilters"] = value.ToString();
				}
			}
		}

		/// <summary>
		/// Defaults to false, so only true is stored, as the text "True". The flags below follow
		/// the same rule.
		/// </summary>
		public bool SqlTraceNestedSqlFilter {
			get {
				bool val;

				if (namedVariables.Contains("SqlTraceNestedSqlFilter")) {
					try {
						val = bool.Parse((string) namedVariables["SqlTraceNestedSqlFilter"]);
					} catch {
						val = false;
					}
				} else {
					val = false;
				}
				return val;
			}
			set {
				if (!value) {
					namedVariables.Remove("SqlTraceNestedSqlFilter");
				} else {
					namedVariables["SqlTraceNestedSqlFilter"] = value.ToString();
				}
			}
		}

		public bool SqlTraceCaptureOnlyErrors {
			get {
				bool val;

				if (namedVariables.Contains("SqlTraceCaptureOnlyErrors")) {
					try {
						val = bool.Parse((string) namedVariables["SqlTraceCaptureOnlyErrors"]);
					} catch {
						val = false;
					}
				} else {
					val = false;
				}
				return val;
			}
			set {
				if (!value) {
					namedVariables.Remove("SqlTraceCaptureOnlyErrors");
				} else {
					namedVariables["SqlTraceCaptureOnlyErrors"] = value.ToString();
				}
			}
		}

		/// <summary>
		/// Setting null removes the key. An empty array is kept in memory, but Save writes no line
		/// for it, so after a reload the key is absent and the getter returns the empty array.
		/// </summary>
		public string[] CodeTraceAllowFilters {
			get { 
				object val = namedVariables["CodeTraceAllowFilters"];
				if(val == null) return EmptyStrings;
				if(val is string){
					return new string[]{(string) val};
				}else {
					return val as string[];
				}
			}
			set {
				if (value == null) {
					namedVariables.Remove("CodeTraceAllowFilters");
					return;
				}
				namedVariables["CodeTraceAllowFilters"] = value;
			}
		}

		public string[] CodeTraceDisallowFilters {
			get {
				object val = namedVariables["CodeTraceDisallowFilters"];
				if(val == null) return EmptyStrings;
				if(val is string){
					return new string[]{(string) val};
				}else {
					return val as string[];
				}
			}
			set {
				if (value == null) {
					namedVariables.Remove("CodeTraceDisallowFilters");
					return;
				}
				namedVariables["CodeTraceDisallowFilters"] = value;
			}
		}

		public string[] KnownCategories {
			get { 

				object val = namedVariables["KnownCategories"];
				if(val == null) return EmptyStrings;
				if(val is string){
					return new string[]{(string) val};
				}else {
					return val as string[];
				}
			}
			set {
				if (value == null) {
					namedVariables.Remove("KnownCategories");
					return;
				}
				namedVariables["KnownCategories"] = value;
			}
		}

		public bool CodeTraceFilterImplicit {
			get {
				bool val;

				if (namedVariables.Contains("CodeTraceFilterImplicit")) {
					try {
						val = bool.Parse((string) namedVariables["CodeTraceFilterImplicit"]);
					} catch {
						val = false;
					}
				} else {
					val = false;
				}
				return val;
			}
			set { 
				if (!value) { 
					namedVariables.Remove("CodeTraceFilterImplicit");
				} else {
					namedVariables["CodeTraceFilterImplicit"] = value.ToString();
				}
			}
		}

		public bool CodeTraceFilterTopLevel {
			get {
				bool val;

				if (namedVariables.Contains("CodeTraceFilterTopLevel")) {
					try {
						val = bool.Parse((string) namedVariables["CodeTraceFilterTopLevel"]);
					} catch {
						val = false;
					}
				} else {
					val = false;
				}
				return val;
			}
			set { 
				if (!value) { 
					namedVariables.Remove("CodeTraceFilterTopLevel");
				} else {
					namedVariables["CodeTraceFilterTopLevel"] = value.ToString();
				}
			}
		}

		public bool CodeTraceCaptureTopLevel {
			get {
				bool val;

				if (namedVariables.Contains("CodeTraceCaptureTopLevel")) {
					try {
						val = bool.Parse((string) namedVariables["CodeTraceCaptureTopLevel"]);
					} catch {
						val = false;
					}
				} else {
					val = false;
				}
				return val;
			}
			set { 
				if (!value) { 
					namedVariables.Remove("CodeTraceCaptureTopLevel");
				} else {
					namedVariables["CodeTraceCaptureTopLevel"] = value.ToString();
				}
			}
		}

		/// <summary>
		/// Uses the same -1 sentinel and culture-dependent text as SqlTraceDurationFilter.
		/// </summary>
		public double CodeTraceDurationFilter {
			get {
				double value;

				if (namedVariables.Contains("CodeTraceDurationFilter")) {
					try {
						value = double.Parse((string) namedVariables["CodeTraceDurationFilter"]);
					} catch {
						value = -1;
					}
				} else {
					value = -1;
				}
				return value;
			}
			set {
				if (value == -1) {
					namedVariables.Remove("CodeTraceDurationFilter");
				} else {
					namedVariables["CodeTraceDurationFilter"] = value.ToString();
				}
			}
		}

		/// <summary>
		/// A missing key or a value that fails to decode both give null. The setter removes the key
		/// for null or an empty array rather than storing it.
		/// </summary>
		public CodeProfiling.PerformanceCounterDefinition[] CodePerformanceCounters {
			get {
				CodeProfiling.PerformanceCounterDefinition[] pcds;

				if (namedVariables.Contains("CodePerformanceCounters")) {
					try {
						// The catch turns any of these into null: bad base64, a type the binder
						// rejects, an array value that fails the string cast, or a payload of
						// another allowed type.
						pcds = (CodeProfiling.PerformanceCounterDefinition[]) Decode((string) namedVariables["CodePerformanceCounters"]);
					} catch {
						pcds = null;
					}
				} else {
					return null;
				}
				return pcds;
			}
			set {
				if (value == null || value.Length == 0) {
					namedVariables.Remove("CodePerformanceCounters");
				} else {
					namedVariables["CodePerformanceCounters"] = Encode(value);
				}
			}
		}

		public SQLProfiling.PerformanceCounterDefinition[] SqlPerformanceCounters {
			get {
				SQLProfiling.PerformanceCounterDefinition[] pcds;

				if (namedVariables.Contains("SqlPerformanceCounters")) {
					try {
						pcds = (SQLProfiling.PerformanceCounterDefinition[]) Decode((string) namedVariables["SqlPerformanceCounters"]);
					} catch {
						pcds = null;
					}
				} else {
					return null;
				}
				return pcds;
			}
			set {
				if (value == null || value.Length == 0) {
					namedVariables.Remove("SqlPerformanceCounters");
				} else {
					namedVariables["SqlPerformanceCounters"] = Encode(value);
				}
			}
		}

		public string[] GCTraceFilters {
			get { 
				object val = namedVariables["GCTraceFilters"];
				if(val == null) return EmptyStrings;
				if(val is string){
					return new string[]{(string) val};
				}else {
					return val as string[];
				}
			}
			set {
				if (value == null) {
					namedVariables.Remove("GCTraceFilters");
					return;
				}
				namedVariables["GCTraceFilters"] = value;
			}
		}

		/// <summary>
		/// Base64 keeps the result on one line. Its '=' padding survives a reload because Load
		/// splits only at the first '='.
		/// </summary>
		string Encode(object o) {
			using (MemoryStream ms = new MemoryStream()) {
				BinaryFormatter bf = new BinaryFormatter();
				bf.Serialize(ms, o);
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		/// <summary>
		/// The binder is set before Deserialize, so every type named in the stream is resolved
		/// through BindToType.
		/// </summary>
		object Decode(string s) {
			using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(s))) {
				BinaryFormatter bf = new BinaryFormatter();
				bf.Binder = new CounterDefinitionBinder();
				return bf.Deserialize(ms);
			}
		}

		// Restricts deserialization to performance counter definitions and simple value types.
		sealed class CounterDefinitionBinder : SerializationBinder {
			public override Type BindToType(string assemblyName, string typeName) {
				// With throwOnError false, an unresolvable name yields null instead of an
				// exception.
				Type type = Type.GetType(typeName + ", " + assemblyName, false);
				if (type == null) throw new SerializationException("Unknown type: " + typeName);

				// Array types are unwrapped down to their innermost element, so int[][] is judged
				// as int.
				Type element = type;
				while (element.IsArray) element = element.GetElementType();

				if (element == typeof(CodeProfiling.PerformanceCounterDefinition)
					|| element == typeof(SQLProfiling.PerformanceCounterDefinition)
					|| element.IsPrimitive || element.IsEnum
					|| element == typeof(string) || element == typeof(decimal)
					|| element == typeof(DateTime) || element == typeof(TimeSpan)) {
					return type;
				}

				throw new SerializationException("Type not allowed: " + typeName);
			}
		}

		/// <summary>
		/// Zero-length, so sharing it across getters exposes no element that a caller could change.
		/// </summary>
		static readonly string[] EmptyStrings = new string[0];
	}
}
