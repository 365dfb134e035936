using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using Communication;
using BACnet;

namespace Communication 
{
	/// <summary>
	/// Configuration class
	/// To save and retrieve the Configuration to a specified file
	/// </summary>
	public class Configuration
	{
        /// <summary>
        /// Current configuration
        /// </summary>
        public static CurrentConfiguration Current;

		/// <summary>
		/// Read the current version of the configuration
		/// </summary>
		/// <param name="filename">file used to store configuration</param>
		public static void readConfiguration(string filename)
		{
			Stream StreamRead = null;
			try
			{
				StreamRead = File.OpenRead(filename);
				BinaryFormatter Formatter = new BinaryFormatter();
				Formatter.Binder = new ConfigurationBinder();
				Current = (CurrentConfiguration)Formatter.Deserialize(StreamRead);
				StreamRead.Close();
			}
			catch(Exception ex)
			{
				if(StreamRead != null) 
				{
					StreamRead.Close();
				}
				Current = new CurrentConfiguration();
				throw ex;
			}
                }

		/// <summary>
		/// Writes the current version of the configuration to file.
		/// </summary>
		public static void writeConfiguration(string filename)
		{
			Stream StreamWrite = null;
			try
			{
				StreamWrite = File.Open(filename, FileMode.Create);
                BinaryFormatter Formatter = new BinaryFormatter();
				Formatter.Serialize(StreamWrite, Configuration.Current);
                StreamWrite.Close();
			}
			catch(Exception ex)
			{
				if(StreamWrite != null)
				{
					StreamWrite.Close();
				}
				throw ex;
			}
		}

		/// <summary>
		/// Delete a configuration file.
		/// </summary>
		public static void deleteConfiguration(string filename)
		{
			try
			{
				File.Delete(filename);
			}
			catch(Exception ex)
			{
				throw ex;
			}

		}
	}	

	/// <summary>
	/// Lets a configuration file make only the types that a configuration holds
	/// </summary>
	class ConfigurationBinder : SerializationBinder
	{
		static readonly Type[] allowed = { typeof(CurrentConfiguration), typeof(ComModeType), typeof(TCPUDPModeType),
			typeof(List<DeviceCom>), typeof(DeviceCom) };

		public override Type BindToType(String assemblyName, String typeName)
		{
			foreach (Type type in allowed)
				if (type.FullName == typeName) return type;
			throw new SerializationException("Not a configuration type: " + typeName);
		}
	}
}
