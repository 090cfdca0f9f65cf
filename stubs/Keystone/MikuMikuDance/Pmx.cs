// Stands in for Linearstar.Keystone, which no registry serves: reads and writes back .pmx models.
using System;
using System.Collections.Generic;
using System.IO;

namespace Linearstar.Keystone.IO.MikuMikuDance
{
	public class PmxDocument
	{
		public PmxHeader Header { get; set; }
		public List<PmxBone> Bones { get; set; } = new List<PmxBone> ();
		public List<PmxDisplayList> DisplayList { get; set; } = new List<PmxDisplayList> ();
		List<object> head, morphs, rest;

		public static PmxDocument Parse (Stream stream)
		{
			var r = new KeystoneReader (stream);
			var data = r.ReadBytes (17);
			var result = new PmxDocument { Header = new PmxHeader { Data = data, BoneIndexSize = (PmxIndexSize)data[14] } };
			var bones = result.Bones;
			int uv = data[10], vertex = data[11], texture = data[12], material = data[13], bone = data[14], morph = data[15], body = data[16];

			r.Encoding = KeystoneReader.FromFlag (data[9]);
			r.Mark ();

			for (var i = 0; i < 4; i++)
				r.ReadText ();

			for (var i = r.ReadInt32 (); i > 0; i--)
			{
				r.Skip (32 + 16 * uv);

				var type = r.ReadByte ();

				for (var j = type == 0 ? 1 : type == 1 || type == 3 ? 2 : 4; j > 0; j--)
					r.Hold (bone, bones);

				r.Skip (new[] { 0, 4, 16, 40, 16 }[type] + 4);
			}

			r.Skip (r.ReadInt32 () * (long)vertex);

			for (var i = r.ReadInt32 (); i > 0; i--)
				r.ReadText ();

			for (var i = r.ReadInt32 (); i > 0; i--)
			{
				r.ReadText ();
				r.ReadText ();
				r.Skip (65 + 2 * texture + 1);
				r.Skip (r.ReadByte () == 1 ? 1 : texture);
				r.ReadText ();
				r.Skip (4);
			}

			result.head = r.Cut ();

			KeystoneReader.Item (bones, r.ReadInt32 () - 1);

			foreach (var i in bones)
			{
				i.Name = r.ReadText ();
				i.EnglishName = r.ReadText ();
				i.Position = r.ReadFloats (3);
				i.ParentBone = KeystoneReader.Item (bones, r.ReadIndex (bone));
				i.Priority = r.ReadInt32 ();
				i.Capabilities = (PmxBoneCapabilities)r.ReadUInt16 ();

				if (i.Has (PmxBoneCapabilities.ConnectedToBone))
					i.ConnectedToBone = KeystoneReader.Item (bones, r.ReadIndex (bone));
				else
					i.ConnectedToOffset = r.ReadFloats (3);

				if (i.Has (PmxBoneCapabilities.IsRotateInherit | PmxBoneCapabilities.IsMoveInherit))
				{
					i.AffectedBone = KeystoneReader.Item (bones, r.ReadIndex (bone));
					i.AffectionRate = r.ReadSingle ();
				}

				if (i.Has (PmxBoneCapabilities.HasFixedAxis))
					i.FixedAxis = r.ReadFloats (3);

				if (i.Has (PmxBoneCapabilities.HasLocalVector))
				{
					i.LocalVectorX = r.ReadFloats (3);
					i.LocalVectorZ = r.ReadFloats (3);
				}

				if (i.Has (PmxBoneCapabilities.HasExternalParent))
					i.ExternalParentKey = r.ReadInt32 ();

				if (i.Has (PmxBoneCapabilities.IsIK))
				{
					r.Mark ();
					r.Hold (bone, bones);
					r.Skip (8);

					for (var j = r.ReadInt32 (); j > 0; j--)
					{
						r.Hold (bone, bones);

						if (r.ReadByte () == 1)
							r.Skip (24);
					}

					i.IK = r.Cut ();
				}
			}

			r.Mark ();

			for (var i = r.ReadInt32 (); i > 0; i--)
			{
				r.ReadText ();
				r.ReadText ();
				r.Skip (1);

				var type = r.ReadByte ();

				for (var j = r.ReadInt32 (); j > 0; j--)
				{
					if (type == 2)
						r.Hold (bone, bones);

					r.Skip (new[] { morph + 4, vertex + 12, 28, vertex + 16, vertex + 16, vertex + 16, vertex + 16, vertex + 16, material + 113, morph + 4, body + 25 }[type]);
				}
			}

			result.morphs = r.Cut ();

			for (var i = r.ReadInt32 (); i > 0; i--)
			{
				var list = new PmxDisplayList { Name = r.ReadText (), EnglishName = r.ReadText (), IsSpecial = r.ReadByte () == 1 };

				for (var j = r.ReadInt32 (); j > 0; j--)
					if (r.ReadByte () == 0)
						list.Items.Add (new PmxBoneDisplayItem { Bone = KeystoneReader.Item (bones, r.ReadIndex (bone)) });
					else
						list.Items.Add (new PmxMorphDisplayItem { Kind = PmxDisplayItemKind.Morph, Index = r.ReadIndex (morph) });

				result.DisplayList.Add (list);
			}

			r.Mark ();

			for (var i = r.ReadInt32 (); i > 0; i--)
			{
				r.ReadText ();
				r.ReadText ();
				r.Hold (bone, bones);
				r.Skip (61);
			}

			r.BaseStream.Position = r.BaseStream.Length;
			result.rest = r.Cut ();

			return result;
		}

		public void Write (Stream stream)
		{
			using (var w = new KeystoneWriter (stream))
			{
				var bone = (int)(Header.Data[14] = (byte)Header.BoneIndexSize);
				var morph = Header.Data[15];

				w.Encoding = KeystoneReader.FromFlag (Header.Data[9]);
				w.Write (Header.Data);
				w.WriteParts (head, Bones, bone);
				w.Write (Bones.Count);

				foreach (var i in Bones)
				{
					w.WriteText (i.Name);
					w.WriteText (i.EnglishName);
					w.WriteFloats (i.Position, 0, 0, 0);
					w.WriteIndex (Bones.IndexOf (i.ParentBone), bone);
					w.Write (i.Priority);
					w.Write ((ushort)i.Capabilities);

					if (i.Has (PmxBoneCapabilities.ConnectedToBone))
						w.WriteIndex (Bones.IndexOf (i.ConnectedToBone), bone);
					else
						w.WriteFloats (i.ConnectedToOffset, 0, 0, 0);

					if (i.Has (PmxBoneCapabilities.IsRotateInherit | PmxBoneCapabilities.IsMoveInherit))
					{
						w.WriteIndex (Bones.IndexOf (i.AffectedBone), bone);
						w.Write (i.AffectionRate);
					}

					if (i.Has (PmxBoneCapabilities.HasFixedAxis))
						w.WriteFloats (i.FixedAxis, 0, 0, 0);

					if (i.Has (PmxBoneCapabilities.HasLocalVector))
					{
						w.WriteFloats (i.LocalVectorX, 0, 0, 0);
						w.WriteFloats (i.LocalVectorZ, 0, 0, 0);
					}

					if (i.Has (PmxBoneCapabilities.HasExternalParent))
						w.Write (i.ExternalParentKey);

					if (i.Has (PmxBoneCapabilities.IsIK))
						w.WriteParts (i.IK, Bones, bone);
				}

				w.WriteParts (morphs, Bones, bone);
				w.Write (DisplayList.Count);

				foreach (var i in DisplayList)
				{
					w.WriteText (i.Name);
					w.WriteText (i.EnglishName);
					w.Write (i.IsSpecial);
					w.Write (i.Items.Count);

					foreach (var j in i.Items)
					{
						w.Write ((byte)j.Kind);

						if (j.Kind == PmxDisplayItemKind.Bone)
							w.WriteIndex (Bones.IndexOf (((PmxBoneDisplayItem)j).Bone), bone);
						else
							w.WriteIndex (((PmxMorphDisplayItem)j).Index, morph);
					}
				}

				w.WriteParts (rest, Bones, bone);
			}
		}
	}

	public class PmxHeader
	{
		public byte[] Data { get; set; }
		public PmxIndexSize BoneIndexSize { get; set; }
	}

	public enum PmxIndexSize
	{
		Byte1 = 1,
		Byte2 = 2,
		Byte4 = 4
	}

	public class PmxBone
	{
		public string Name { get; set; }
		public string EnglishName { get; set; }
		public float[] Position { get; set; }
		public PmxBone ParentBone { get; set; }
		public int Priority { get; set; }
		public PmxBoneCapabilities Capabilities { get; set; }
		public PmxBone ConnectedToBone { get; set; }
		public float[] ConnectedToOffset { get; set; }
		public PmxBone AffectedBone { get; set; }
		public float AffectionRate { get; set; }
		public float[] FixedAxis { get; set; }
		public float[] LocalVectorX { get; set; }
		public float[] LocalVectorZ { get; set; }
		public int ExternalParentKey { get; set; }
		public List<object> IK { get; set; }

		internal bool Has (PmxBoneCapabilities any)
		{
			return (Capabilities & any) != 0;
		}
	}

	[Flags]
	public enum PmxBoneCapabilities : ushort
	{
		ConnectedToBone = 0x0001,
		CanMove = 0x0004,
		IsVisible = 0x0008,
		IsControllable = 0x0010,
		IsIK = 0x0020,
		IsRotateInherit = 0x0100,
		IsMoveInherit = 0x0200,
		HasFixedAxis = 0x0400,
		HasLocalVector = 0x0800,
		HasExternalParent = 0x2000
	}

	public class PmxDisplayList
	{
		public string Name { get; set; }
		public string EnglishName { get; set; }
		public bool IsSpecial { get; set; }
		public List<PmxDisplayItem> Items { get; set; } = new List<PmxDisplayItem> ();
	}

	public enum PmxDisplayItemKind : byte
	{
		Bone,
		Morph
	}

	public abstract class PmxDisplayItem
	{
		public PmxDisplayItemKind Kind { get; set; }
	}

	public class PmxBoneDisplayItem : PmxDisplayItem
	{
		public PmxBone Bone { get; set; }
	}

	public class PmxMorphDisplayItem : PmxDisplayItem
	{
		public int Index { get; set; }
	}
}
