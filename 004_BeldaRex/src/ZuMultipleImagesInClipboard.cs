/*
 * Keeps a sequence of images on disk rather than in memory, along with a selection path and a
 * transform matrix. AddFrameImage saves each image to the local temp folder and records its path.
 * GetImage reloads an image by index. Dispose deletes those files and empties the list.
 */
using System;
using System.IO;
using BrataTia;
using System.Collections.Generic;

namespace BeldaRex
{
	public class ZuMultipleImagesInClipboard
	{
		#region attributes

		private List<String> filenames = new List<String>();
		public List<String> Filenames
		{
			get { return filenames; }
		}

        public Zu3DProject.ImageType ImageType;

		private Guid id = Guid.NewGuid();
		private ZuPath selectionPath;
		public ZuPath SelectionPath
		{
			get { return selectionPath; }
		}

		private ZuMatrix transforms = new ZuMatrix();
		public ZuMatrix Transforms
		{
			get { return transforms; }
		}

		private string savePath;

		#endregion

		public ZuMultipleImagesInClipboard(ZuPath selPath)
		{
			savePath = Path.Combine(Utilities.GetLocalTempPath(), id.ToString());
			selectionPath = selPath;
		}

		public void SetTransform(ZuMatrix trans)
		{
			transforms = trans;
		}

		public void SetPath(ZuPath path)
		{
			selectionPath = path;
		}

		public void AddFrameImage(string srcFilename, ZuImage image)
		{
			string filename;
			if (srcFilename != null)
			{
				// The base name is prefixed with the list index, so two sources with the same name
				// in different folders write to different files.
				filename = string.Format("{0}_{1}", filenames.Count, Path.GetFileNameWithoutExtension(srcFilename));
			}
			else
			{
				filename = Guid.NewGuid().ToString();
			}
			// Prefixing with the instance id keeps this object's files apart from those of other
			// instances in the shared temp folder.
			var filenameForImage = Path.Combine(Utilities.GetLocalTempPath(), string.Format("{0}_{1}.zclip", id, filename));
			image.SaveImage(filenameForImage);
			// The passed image is disposed here, so the caller must not use it afterwards.
			image.Dispose();
			filenames.Add(filenameForImage);
		}

        /// <summary>
        /// An index past the end is clamped: with three files, idx 5 loads index 2 and sets
        /// reachedEnd true, while idx 2 sets it false. Returns null when the list is empty or the
        /// file is gone.
        /// </summary>
        public ZuImage GetImage(int idx, out bool reachedEnd)
		{
			if (filenames.Count < 1)
			{
				reachedEnd = true;
				return null;
			}
			if (idx > filenames.Count - 1)
			{
				idx = filenames.Count - 1;
				reachedEnd = true;
			}
			else
			{
				reachedEnd = false;
			}
			var filenameForImage = filenames[idx];
			if (File.Exists(filenameForImage))
			{
				return ZuImage.FromFile(filenameForImage);
			}
			return null;
		}

        public ZuMultipleImagesInClipboard(Zu3DProject.ImageType imgType)
        {
            ImageType = imgType;
        }

		public void Dispose()
		{
			foreach (var filename in filenames)
			{
				Utilities.TolerantFileDelete(filename);
			}
			// After clearing, GetImage returns null with reachedEnd true.
			filenames.Clear();
		}
	}
}
