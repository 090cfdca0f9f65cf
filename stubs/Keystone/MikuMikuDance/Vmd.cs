// Stands in for Linearstar.Keystone, which no registry serves: writes MikuMikuDance's .vmd motions.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Linearstar.Keystone.IO.MikuMikuDance
{
	public class VmdDocument
	{
		public string ModelName { get; set; }
		public List<VmdBoneFrame> BoneFrames { get; set; } = new List<VmdBoneFrame> ();
		public List<VmdMorphFrame> MorphFrames { get; set; } = new List<VmdMorphFrame> ();
		public List<VmdPropertyFrame> PropertyFrames { get; set; } = new List<VmdPropertyFrame> ();

		public void Write (Stream stream)
		{
			using (var w = new KeystoneWriter (stream))
			{
				w.WriteSjis ("Vocaloid Motion Data 0002", 30);
				w.WriteSjis (ModelName, 20);
				w.Write (BoneFrames.Count);

				foreach (var i in BoneFrames)
				{
					var curves = new[] { i.XInterpolation, i.YInterpolation, i.ZInterpolation, i.RotationInterpolation };
					var row = Enumerable.Range (0, 16).Select (j => curves[j % 4][j / 8]).Select ((p, j) => j / 4 % 2 == 0 ? p.X : p.Y).ToArray ();

					w.WriteSjis (i.Name, 15);
					w.Write (i.FrameTime);
					w.WriteFloats (i.Position, 0, 0, 0);
					w.WriteFloats (i.Quaternion, 0, 0, 0, 1);

					for (var k = 0; k < 4; k++)
						w.Write (row.Skip (k).Concat (new byte[k]).ToArray ());
				}

				w.Write (MorphFrames.Count);

				foreach (var i in MorphFrames)
				{
					w.WriteSjis (i.Name, 15);
					w.Write (i.FrameTime);
					w.Write (i.Weight);
				}

				w.Write (new byte[12]);
				w.Write (PropertyFrames.Count);

				foreach (var i in PropertyFrames)
				{
					w.Write (i.FrameTime);
					w.Write (i.IsVisible);
					w.Write (i.IKEnabled.Count);

					foreach (var j in i.IKEnabled)
					{
						w.WriteSjis (j.Key, 20);
						w.Write (j.Value);
					}
				}
			}
		}
	}

	public class VmdBoneFrame
	{
		public string Name { get; set; }
		public uint FrameTime { get; set; }
		public float[] Position { get; set; }
		public float[] Quaternion { get; set; }
		public VmdInterpolationPoint[] XInterpolation { get; set; }
		public VmdInterpolationPoint[] YInterpolation { get; set; }
		public VmdInterpolationPoint[] ZInterpolation { get; set; }
		public VmdInterpolationPoint[] RotationInterpolation { get; set; }
	}

	public class VmdInterpolationPoint
	{
		public byte X { get; set; }
		public byte Y { get; set; }

		public VmdInterpolationPoint (byte x, byte y)
		{
			X = x;
			Y = y;
		}
	}

	public class VmdMorphFrame
	{
		public string Name { get; set; }
		public uint FrameTime { get; set; }
		public float Weight { get; set; }
	}

	public class VmdPropertyFrame
	{
		public uint FrameTime { get; set; }
		public bool IsVisible { get; set; }
		public Dictionary<string, bool> IKEnabled { get; set; }
	}
}
