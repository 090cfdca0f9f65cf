// Stands in for Linearstar.Keystone, which no registry serves: reads MikuMikuMoving's .mvd motions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Linearstar.Keystone.IO.MikuMikuMoving
{
	public class MvdDocument
	{
		public List<MvdObject> Objects { get; set; } = new List<MvdObject> ();

		public static MvdDocument Parse (Stream stream)
		{
			var r = new KeystoneReader (stream);
			var result = new MvdDocument ();

			r.Skip (34);
			r.Encoding = KeystoneReader.FromFlag (r.ReadByte ());

			while (!r.AtEnd)
			{
				var obj = new MvdObject { ObjectName = r.ReadText () };

				r.ReadText ();
				obj.KeyFps = r.ReadSingle ();
				r.Skip (r.ReadInt32 ());

				for (var tag = r.ReadByte (); tag != 255; tag = r.ReadByte ())
				{
					r.ReadByte ();

					var key = r.ReadInt32 ();
					var frameSize = r.ReadInt32 ();
					var frameCount = r.ReadInt32 ();
					var extra = r.ReadBytes (r.ReadInt32 ());

					if (tag == 0)
					{
						var names = new MvdNameList ();

						for (var i = 0; i < frameCount; i++)
							names.Names [r.ReadInt32 ()] = r.ReadText ();

						obj.Sections.Add (names);
						continue;
					}

					var records = Enumerable.Range (0, frameCount).Select (i => new KeystoneReader (new MemoryStream (r.ReadBytes (frameSize)))).ToList ();

					if (tag == 16)
						obj.Sections.Add (new MvdBoneData
						{
							Key = key,
							StageCount = extra.Length,
							Frames = records.Select (i => new MvdBoneFrame
							{
								StageId = i.ReadInt32 (),
								FrameTime = i.ReadInt64 (),
								Position = i.ReadFloats (3),
								Quaternion = i.ReadFloats (4),
								XInterpolation = Curve (i),
								YInterpolation = Curve (i),
								ZInterpolation = Curve (i),
								RotationInterpolation = Curve (i)
							}).ToList ()
						});
					else if (tag == 32)
						obj.Sections.Add (new MvdMorphData
						{
							Key = key,
							Frames = records.Select (i => new MvdMorphFrame { FrameTime = i.ReadInt64 (), Weight = i.ReadSingle () }).ToList ()
						});
					else if (tag == 64)
					{
						var ikBones = Enumerable.Range (1, BitConverter.ToInt32 (extra, 0)).Select (i => BitConverter.ToInt32 (extra, i * 4)).ToList ();

						obj.Sections.Add (new MvdModelPropertyData
						{
							IKBones = ikBones,
							Frames = records.Select (i => new MvdModelPropertyFrame
							{
								FrameTime = i.ReadInt64 (),
								Visible = i.ReadByte () != 0,
								IKEnabled = i.ReadBytes (15 + ikBones.Count).Skip (15).Select (j => j != 0).ToList ()
							}).ToList ()
						});
					}
				}

				r.ReadByte ();
				result.Objects.Add (obj);
			}

			return result;
		}

		static MvdInterpolationPoint[] Curve (KeystoneReader record)
		{
			return new[]
			{
				new MvdInterpolationPoint { X = record.ReadByte (), Y = record.ReadByte () },
				new MvdInterpolationPoint { X = record.ReadByte (), Y = record.ReadByte () }
			};
		}
	}

	public class MvdObject
	{
		public string ObjectName { get; set; }
		public float KeyFps { get; set; }
		public List<MvdSection> Sections { get; set; } = new List<MvdSection> ();
	}

	public abstract class MvdSection
	{
	}

	public class MvdNameList : MvdSection
	{
		public Dictionary<int, string> Names { get; set; } = new Dictionary<int, string> ();
	}

	public class MvdBoneData : MvdSection
	{
		public int Key { get; set; }
		public int StageCount { get; set; }
		public List<MvdBoneFrame> Frames { get; set; }
	}

	public class MvdBoneFrame
	{
		public int StageId { get; set; }
		public long FrameTime { get; set; }
		public float[] Position { get; set; }
		public float[] Quaternion { get; set; }
		public MvdInterpolationPoint[] XInterpolation { get; set; }
		public MvdInterpolationPoint[] YInterpolation { get; set; }
		public MvdInterpolationPoint[] ZInterpolation { get; set; }
		public MvdInterpolationPoint[] RotationInterpolation { get; set; }

		public string GetName (MvdNameList nameList, MvdBoneData bone)
		{
			return nameList.Names [bone.Key];
		}
	}

	public class MvdInterpolationPoint
	{
		public byte X { get; set; }
		public byte Y { get; set; }
	}

	public class MvdMorphData : MvdSection
	{
		public int Key { get; set; }
		public List<MvdMorphFrame> Frames { get; set; }
	}

	public class MvdMorphFrame
	{
		public long FrameTime { get; set; }
		public float Weight { get; set; }
	}

	public class MvdModelPropertyData : MvdSection
	{
		public List<int> IKBones { get; set; }
		public List<MvdModelPropertyFrame> Frames { get; set; }
	}

	public class MvdModelPropertyFrame
	{
		public long FrameTime { get; set; }
		public bool Visible { get; set; }
		public List<bool> IKEnabled { get; set; }
	}
}
