/*
 * Turns a base64 JPG or PNG of at most 204800 bytes into an upright JPEG no longer than 900 pixels
 * on its longest side and no larger than 204800 bytes. Every rejection, whatever its cause,
 * reports the same message.
 */
using System;
static class GymFacePhoto {
  const int MaxBytes=204800;const string InvalidPhoto="Choose a valid JPG or PNG photo up to 200 KB.";
  internal static byte[] Decode(string photo) {
    // The cap of 273068 characters is the base64 length of exactly 204800 bytes, rejecting
    // oversized input before decoding.
    if(photo.Length==0||photo.Length>(MaxBytes+2)/3*4)throw new Exception(InvalidPhoto);
    byte[] source=null;try{source=Convert.FromBase64String(photo);if(source.Length>MaxBytes)throw new ArgumentException();
      using(var sourceStream=new System.IO.MemoryStream(source))using(var decoded=System.Drawing.Image.FromStream(sourceStream,false,true)){
        if(decoded.Width<40||decoded.Height<40||decoded.Width>4096||decoded.Height>4096)throw new ArgumentException();bool jpeg=decoded.RawFormat.Guid==System.Drawing.Imaging.ImageFormat.Jpeg.Guid;if(!jpeg&&decoded.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Png.Guid)throw new ArgumentException();
        // Values 1 to 8 of the EXIF orientation tag 0x0112 index the flips table; only the first
        // byte of the value is read.
        if(jpeg&&Array.Exists(decoded.PropertyIdList,delegate(int id){return id==0x0112;})){
          var orient=decoded.GetPropertyItem(0x0112).Value;var flips=new[]{System.Drawing.RotateFlipType.RotateNoneFlipNone,System.Drawing.RotateFlipType.RotateNoneFlipX,System.Drawing.RotateFlipType.Rotate180FlipNone,System.Drawing.RotateFlipType.Rotate180FlipX,System.Drawing.RotateFlipType.Rotate90FlipX,System.Drawing.RotateFlipType.Rotate90FlipNone,System.Drawing.RotateFlipType.Rotate270FlipX,System.Drawing.RotateFlipType.Rotate270FlipNone};
          if(orient.Length>=2&&orient[0]>=1&&orient[0]<=8)decoded.RotateFlip(flips[orient[0]-1]);
        }
        // A 3000x2000 photo scales by 0.3 to 900x600; smaller photos keep their size, and each
        // side stays at least 40 pixels.
        double scale=Math.Min(1,900.0/Math.Max(decoded.Width,decoded.Height));int width=Math.Max(40,(int)(decoded.Width*scale)),height=Math.Max(40,(int)(decoded.Height*scale));
        using(var resized=new System.Drawing.Bitmap(width,height))using(var graphics=System.Drawing.Graphics.FromImage(resized))using(var output=new System.IO.MemoryStream()){
          // White fills transparent PNG areas, which JPEG cannot store.
          graphics.Clear(System.Drawing.Color.White);graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;graphics.DrawImage(decoded,0,0,width,height);
          var jpegCodec=System.Linq.Enumerable.Single(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(),delegate(System.Drawing.Imaging.ImageCodecInfo codec){return codec.FormatID==System.Drawing.Imaging.ImageFormat.Jpeg.Guid;});
          // Quality steps down until the output fits; if 45 is still too large, the throw below
          // rejects the photo.
          foreach(long quality in new long[]{90,75,60,45}){using(var parameters=new System.Drawing.Imaging.EncoderParameters(1)){parameters.Param[0]=new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality,quality);output.SetLength(0);resized.Save(output,jpegCodec,parameters);}if(output.Length<=MaxBytes)return output.ToArray();}
        }
      }
      // Decoding, size and format failures all surface as the same message, and the decoded source
      // bytes are cleared in every case.
      throw new ArgumentException();
    }catch(FormatException){throw new Exception(InvalidPhoto);}catch(ArgumentException){throw new Exception(InvalidPhoto);}catch(System.Runtime.InteropServices.ExternalException){throw new Exception(InvalidPhoto);}finally{if(source!=null)Array.Clear(source,0,source.Length);}
  }
}
