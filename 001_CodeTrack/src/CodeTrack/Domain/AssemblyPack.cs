/*
 * Holds a Mono.Cecil definition of an assembly file together with its full name and the time it
 * was last used. Setting Filename does the loading: the full name is read by reflection, and the
 * Cecil definition is reread only when none is held or the names differ. Assembly is excluded from
 * JSON, so a deserialized pack rebuilds it from disk through the Filename setter.
 */
using Mono.Cecil;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace CodeTrack.Domain
{
	[Serializable]
	public class AssemblyPack
	{
		private string _Filename;

		public DateTime LastUsage { get; set; }

		public string Filename
		{
			get
			{
				return _Filename;
			}

			set
			{
				_Filename = value;

				if (System.IO.File.Exists(_Filename))
				{
					try
					{
						// If reading the name throws, the exception is ignored and
						// AssemblyFullName keeps its previous value.
						AssemblyFullName = System.Reflection.AssemblyName.GetAssemblyName(_Filename)?.FullName ?? "";
					}
					catch
					{
					}

					if (Assembly == null || !AssemblyFullName.Equals(Assembly.FullName))
					{
						try
						{
							Assembly = Mono.Cecil.AssemblyDefinition.ReadAssembly(_Filename, new ReaderParameters(ReadingMode.Immediate));
						}
						catch
						{
							Assembly = null;
						}
					}
				}
			}
		}

		public string AssemblyFullName { get; private set; }

		public AssemblyPack(Mono.Cecil.AssemblyDefinition assembly, string filename)
		{
			// Assembly is set before Filename, so a passed-in definition whose full name matches
			// the file is kept rather than read again.
			Assembly = assembly;
			Filename = filename;
			LastUsage = DateTime.Now;
		}

		public AssemblyPack()
		{
		}

		[JsonIgnore]
		public Mono.Cecil.AssemblyDefinition Assembly { get; private set; }

		/// <summary>
		/// Can be used by the user to indicate this assembly information is not yet fully updated
		/// </summary>
		[JsonIgnore]
		public bool IsDummy { get; set; }

		public override string ToString()
		{
			return AssemblyFullName;
		}

	}
}
