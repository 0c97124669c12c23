/*
 * Returns a picture's bytes unchanged when the stream length is within a size limit (100 KB by
 * default). Otherwise it decodes the first frame, scales the longer side to 480 pixels while
 * keeping the aspect ratio, and re-encodes the result as JPEG at quality 85.
 */
using System;
using System.Windows.Media.Imaging;
using System.IO;

namespace DrareRia.V8AccountManagement
{
	internal class JpegCompressor
	{
		const int maxSize=102400;
		const int maxPixelSize=480;
		const int defQuality=85;
		readonly Stream m_Picture;
		public JpegCompressor(Stream  Picture)
		{
			m_Picture=Picture;
		}
		public byte[] Compress()
		{
			return Compress(maxSize);
		}
		public byte[] Compress(int MaximumSize)
		{
			byte[] res=null;
			if(m_Picture.Length>MaximumSize)
			{
  				BitmapDecoder decoder=BitmapDecoder.Create(m_Picture,BitmapCreateOptions.None,BitmapCacheOption.Default);
				if(decoder.Frames.Count==0)
					throw new Exception(Properties.Resources.UnknownPicture);
  				BitmapFrame frame0=decoder.Frames[0];
  				BitmapImage bi=new BitmapImage();
 				int width=frame0.PixelWidth;
				int height=frame0.PixelHeight;
				bi.BeginInit();
 				if(width>height)
  				{
  					//Set the decode width
 					bi.DecodePixelWidth=maxPixelSize;
 					// For a 1920x1080 frame this gives 480 by 1080*480/1920 = 270 pixels.
 					bi.DecodePixelHeight=height*maxPixelSize/width; 					
				}
 				else
  				{
  					//Set the decode height
 					bi.DecodePixelHeight=maxPixelSize;
 					bi.DecodePixelWidth=width*maxPixelSize/height; 					
				}
				// The decoder has already read the stream, so it is rewound before BitmapImage
				// reads it again.
				m_Picture.Position=0;
				bi.StreamSource=m_Picture;
				bi.EndInit();
				JpegBitmapEncoder encoder=new JpegBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bi));
 				encoder.QualityLevel=defQuality;
				MemoryStream writer=new MemoryStream();
				encoder.Save(writer);
				res=writer.ToArray();
			}
			else
			{
				// The stream is rewound so the whole picture is copied from the start in one Read
				// call.
				m_Picture.Position=0;
				res=new byte[m_Picture.Length];
				m_Picture.Read(res,0,res.Length);
			}
			return res;
		}
	}
}
