/*
 * Converts objects to and from JSON with DataContractJsonSerializer, either against a file path or
 * against an in-memory string, as UTF-8 text. Every method catches any exception, logs it and
 * returns false, so callers depend on the return value rather than on exceptions. The loading
 * methods hand back a fresh new T when they fail.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

using MelviRix.Log;

namespace MelviRix.BlockFile
{
	class JsonHelper
	{
		/// <summary>
		/// Serializing into memory first means a serialization error never touches the target file;
		/// WriteAllText then replaces any existing file.
		/// </summary>
		static public bool SaveJson<T>(string filePath, T data)
		{
            bool ret = false;
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    serializer.WriteObject(memoryStream, data);
                    String jsonString = Encoding.UTF8.GetString(memoryStream.ToArray());
                    File.WriteAllText(filePath, jsonString);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Error happened in SaveJson(). Detail:{0}", ex.Message));
            }

			return ret;
		}

		/// <summary>
		/// A missing file is not logged; the method returns false with the default new T.
		/// </summary>
		static public bool LoadJson<T>(string filePath, out T setting) where T : new()
		{
			bool ret = false;
			setting = new T();
			try
			{
				if (File.Exists(filePath))
				{
					string jsonStr = File.ReadAllText(filePath);
					using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
					{
						DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
						setting = (T)serializer.ReadObject(memoryStream);
						ret = true;
					}
				}
			}
			catch (Exception ex)
			{
				LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Error happened in LoadJson(). Detail:{0}", ex.Message));
			}
			return ret;
		}

        /// <summary>
        /// jsonStr stays empty when serialization fails.
        /// </summary>
        static public bool ObjectToJsonString<T>(T data, out string jsonStr)
        {
            bool ret = false;
            jsonStr = "";
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    serializer.WriteObject(memoryStream, data);
                    jsonStr = Encoding.UTF8.GetString(memoryStream.ToArray());
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Error happened in ObjectToJsonString(). Detail:{0}", ex.Message));
            }

            return ret;
        }

        /// <summary>
        /// A malformed string, or JSON that does not fit T's data contract, is logged and returns
        /// false, with data left as the new T.
        /// </summary>
        static public bool JsonStringToObject<T>(string jsonStr, out T data) where T : new()
        {
            bool ret = false;
            data = new T();
            try
            {
                using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                    data = (T)serializer.ReadObject(memoryStream);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("Error happened in JsonStringToObject(). Detail:{0}", ex.Message));
            }
            return ret;
        }
    }
}
