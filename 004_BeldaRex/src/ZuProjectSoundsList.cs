/*
 * Holds a project's sound files as an untyped list of SndInfo pairs, original and active name,
 * with custom serialization and lookups by index or by bare file name.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace BeldaRex
{
	[Serializable()]
	public class ZuProjectSoundsList : ArrayList, ISerializable
	{



		[Preserve]
		public ZuProjectSoundsList()
		{
			
		}

		//Deserialization constructor.
		public ZuProjectSoundsList(SerializationInfo info, StreamingContext ctxt) 
		{    
			//Get the values from info and assign them to the appropriate properties
			int count = (int)info.GetValue("NumberOfSounds", typeof(int));
			// Items are read back under the keys GetObjectData writes: the count under
			// NumberOfSounds, then each item under its index as a string.
			for (int i = 0; i < count; i++)
			{
				SndInfo sf  = (SndInfo)info.GetValue(i.ToString(),typeof(SndInfo));
				this.Add(sf);
			}   
		}

		//Serialization function.
		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("NumberOfSounds", this.Count);
			int i = 0;
			foreach (SndInfo sf in this)
			{
				info.AddValue(i.ToString(), sf);
				i++;
			}
		}

		// named Add() because base class has Add(object)

		public int Add(string OrginalFileName, string ActiveFileName)
		{
			// Returns 0 without adding when an existing item shares either the active or the
			// original name; otherwise returns the new item's index.
			SndInfo sf = new SndInfo();
			sf.OrignalFileName = OrginalFileName;
			sf.ActiveFilename = ActiveFileName;

			foreach (SndInfo sfi in this)
			{
				if ((sfi.ActiveFilename == sf.ActiveFilename) ||
					(sfi.OrignalFileName == sf.OrignalFileName))
				{
					return (0);
				}
			}

			return base.Add(sf);
		}

		public string OrignalFilename(int indx)
		{
			return ((SndInfo)this[indx]).OrignalFileName;
		}

	    public List<string> ActiveFilenames
	    {
	        get
	        {
	            List<string> activeFiles = new List<string>();
	            foreach (SndInfo sndInfo in this)
	            {
	                activeFiles.Add(sndInfo.ActiveFilename);
	            }
	            return activeFiles;
	        }
	    }

		public void SetOrignalFilename(int indx, string value)
		{
			SndInfo sf = (SndInfo)this[indx];
			sf.OrignalFileName = value;
			// Storing the item back keeps the change whether SndInfo is a class or a value type.
			this[indx] = sf;
		}

		public void SetActiveFilename(int indx, string value)
		{
			SndInfo sf = (SndInfo)this[indx];
			sf.ActiveFilename = value;
			this[indx] = sf;
		}

		public string ActiveFileName(int indx)
		{
			return ((SndInfo)this[indx]).ActiveFilename;
		}

	    /// <summary>
	    /// Returns the active filename whose file name matches - compares the file name only
	    /// </summary>
		public string ActiveFileName(string filenameonly)
	    {
	        foreach (SndInfo sf in this)
	        {
	            // Only the stored name is lower-cased, so filenameonly must already be lower case
	            // to match; the first match wins, and none gives null.
	            if (Path.GetFileName(sf.ActiveFilename).ToLower() == filenameonly)
	            {
	                return sf.ActiveFilename;
	            }
	        }

	        return null;
	 
	    }


	}
}
