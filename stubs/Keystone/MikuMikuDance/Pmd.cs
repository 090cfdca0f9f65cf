// Stands in for Linearstar.Keystone, which no registry serves: reads and writes back .pmd models.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Linearstar.Keystone.IO.MikuMikuDance
{
	public class PmdDocument
	{
		public List<PmdBone> Bones { get; set; } = new List<PmdBone> ();
		public List<PmdDisplayList> BoneDisplayList { get; set; } = new List<PmdDisplayList> ();
		readonly PmdDisplayList centre = new PmdDisplayList ();
		List<object> head, ikAndMorphs, rest;
		byte[] english, englishMorphs;

		public static PmdDocument Parse (Stream stream)
		{
			var r = new KeystoneReader (stream);
			var result = new PmdDocument ();
			var bones = result.Bones;

			r.Skip (283);

			for (var i = r.ReadInt32 (); i > 0; i--)
			{
				r.Skip (32);
				r.Hold (2, bones);
				r.Hold (2, bones);
				r.Skip (2);
			}

			r.Skip (r.ReadInt32 () * 2);
			r.Skip (r.ReadInt32 () * 70);
			result.head = r.Cut ();

			KeystoneReader.Item (bones, r.ReadUInt16 () - 1);

			foreach (var bone in bones)
			{
				bone.Name = r.ReadSjis (20);
				bone.ParentBone = KeystoneReader.Item (bones, r.ReadInt16 ());

				var tail = r.ReadInt16 ();

				bone.Kind = (PmdBoneKind)r.ReadByte ();
				bone.ConnectedToOrAssociatedBone = tail == 0 ? null : KeystoneReader.Item (bones, tail);
				bone.IKValue = r.ReadUInt16 ();
				bone.Position = r.ReadFloats (3);

				if (bone.Kind == PmdBoneKind.UnderIK || bone.Kind == PmdBoneKind.UnderRotation)
					bone.IKBone = KeystoneReader.Item (bones, bone.IKValue);
			}

			r.Mark ();

			for (var i = r.ReadUInt16 (); i > 0; i--)
			{
				r.Hold (2, bones);
				r.Hold (2, bones);

				var chain = r.ReadByte ();

				r.Skip (6);

				for (var j = 0; j < chain; j++)
					r.Hold (2, bones);
			}

			var morphCount = r.ReadUInt16 ();

			for (var i = 0; i < morphCount; i++)
			{
				r.Skip (20);
				r.Skip (1 + 16 * r.ReadInt32 ());
			}

			r.Skip (r.ReadByte () * 2);
			result.ikAndMorphs = r.Cut ();

			result.BoneDisplayList.AddRange (Enumerable.Range (0, r.ReadByte ()).Select (i => new PmdDisplayList { Name = r.ReadSjis (50) }));

			var lists = new[] { result.centre }.Concat (result.BoneDisplayList).ToList ();

			for (var i = r.ReadInt32 (); i > 0; i--)
			{
				var bone = KeystoneReader.Item (bones, r.ReadInt16 ());

				lists[r.ReadByte ()].Bones.Add (bone);
			}

			if (!r.AtEnd && (result.english = r.ReadBytes (r.ReadByte () * 276)).Length > 0)
			{
				bones.ForEach (i => i.EnglishName = r.ReadSjis (20));
				result.englishMorphs = r.ReadBytes (20 * Math.Max (0, morphCount - 1));
				result.BoneDisplayList.ForEach (i => i.EnglishName = r.ReadSjis (50));
			}

			r.Mark ();

			if (!r.AtEnd)
				r.Skip (1000);

			if (!r.AtEnd)
				for (var i = r.ReadInt32 (); i > 0; i--)
				{
					r.Skip (20);
					r.Hold (2, bones);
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
				w.WriteParts (head, Bones, 2);
				w.Write ((ushort)Bones.Count);

				foreach (var i in Bones)
				{
					w.WriteSjis (i.Name, 20);
					w.WriteIndex (Bones.IndexOf (i.ParentBone), 2);
					w.WriteIndex (i.ConnectedToOrAssociatedBone == null ? 0 : Bones.IndexOf (i.ConnectedToOrAssociatedBone), 2);
					w.Write ((byte)i.Kind);
					w.WriteIndex (i.Kind == PmdBoneKind.UnderIK || i.Kind == PmdBoneKind.UnderRotation ? Bones.IndexOf (i.IKBone) : i.IKValue, 2);
					w.WriteFloats (i.Position, 0, 0, 0);
				}

				w.WriteParts (ikAndMorphs, Bones, 2);
				w.Write ((byte)BoneDisplayList.Count);
				BoneDisplayList.ForEach (i => w.WriteSjis (i.Name, 50));

				var lists = new[] { centre }.Concat (BoneDisplayList).ToList ();

				w.Write (lists.Sum (i => i.Bones.Count));

				for (var i = 0; i < lists.Count; i++)
					foreach (var bone in lists[i].Bones)
					{
						w.WriteIndex (Bones.IndexOf (bone), 2);
						w.Write ((byte)i);
					}

				if (english != null)
					w.Write (english.Length > 0);

				if (english?.Length > 0)
				{
					w.Write (english);
					Bones.ForEach (i => w.WriteSjis (i.EnglishName, 20));
					w.Write (englishMorphs);
					BoneDisplayList.ForEach (i => w.WriteSjis (i.EnglishName, 50));
				}

				w.WriteParts (rest, Bones, 2);
			}
		}
	}

	public class PmdBone
	{
		public string Name { get; set; }
		public string EnglishName { get; set; }
		public PmdBone ParentBone { get; set; }
		public PmdBone ConnectedToOrAssociatedBone { get; set; }
		public PmdBoneKind Kind { get; set; }
		public PmdBone IKBone { get; set; }
		public ushort IKValue { get; set; }
		public float[] Position { get; set; }
	}

	public enum PmdBoneKind : byte
	{
		RotatingPart = 0,
		RotatingMovingPart = 1,
		UnderIK = 4,
		UnderRotation = 5
	}

	public class PmdDisplayList
	{
		public string Name { get; set; }
		public string EnglishName { get; set; }
		public List<PmdBone> Bones { get; set; } = new List<PmdBone> ();
	}
}
