/*
 * Tests run the program's entry point on copies of files from the data folder in a fresh temporary
 * directory. They then read the output back, either with the Keystone stubs or byte by byte, and
 * check bone names, parents, flags, display lists and motion frames against fixed expected
 * strings. Run has to finish before any output is read, because it both produces the files and
 * returns the only way to reach them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Linearstar.Keystone.IO;
using Linearstar.Keystone.IO.MikuMikuDance;
using Linearstar.Keystone.IO.MikuMikuMoving;
using Xunit;

namespace Mvd2Vmd.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// Puts motion.mvd first in the argument list, followed by the given model names, all as
		/// paths in one new temporary directory. Each file must exist under data, or File.Copy
		/// throws. The returned function reads any output file by name from that same directory.
		/// </summary>
		static Func<string, byte[]> Run (params string[] models)
		{
			var dir = Directory.CreateTempSubdirectory ().FullName;
			var args = models.Prepend ("motion.mvd").Select (i => Path.Combine (dir, i)).ToArray ();

			foreach (var i in args)
				File.Copy (Path.Combine ("data", Path.GetFileName (i)), i);

			typeof (MvdDocument).Assembly.EntryPoint.Invoke (null, new object[] { args });

			return i => File.ReadAllBytes (Path.Combine (dir, i));
		}

		/// <summary>
		/// Puts a comma at both ends, so items a and b give ",a,b,". Assert.Contains can then match
		/// a whole run of entries and not a fragment of a name.
		/// </summary>
		static string Join<T> (IEnumerable<T> items, Func<T, string> describe)
		{
			return "," + string.Join (",", items.Select (describe)) + ",";
		}

		static string Describe (PmxDisplayList list)
		{
			// Casts every item to a bone item, so a list that holds a morph item would throw here.
			return list.Name + Join (list.Items, i => ((PmxBoneDisplayItem)i).Bone.Name);
		}

		static string Describe (PmdDisplayList list)
		{
			return list.Name + Join (list.Bones, i => i.Name);
		}

		[Fact]
		public void MotionBecomesVmd ()
		{
			var r = new KeystoneReader (new MemoryStream (Run () ("motion.vmd")));

			// Skips the 30-byte signature so the next read is the 20-byte model name.
			r.Skip (30);
			Assert.Equal ("テスト", r.ReadSjis (20));

			var frames = new string[r.ReadInt32 ()];
			// The expected 16 interpolation bytes are 10 * (i % 4 + 1) + i / 4, so i = 0 gives 10,
			// i = 5 gives 21 and i = 15 gives 43. Each of the four 16-byte rows checked below is
			// this row shifted left by k, with k zero bytes at its end.
			var row = Enumerable.Range (0, 16).Select (i => (byte)(10 * (i % 4 + 1) + i / 4)).ToArray ();

			for (var i = 0; i < frames.Length; i++)
			{
				// Each frame is reduced to its name, its frame time, the sum of its three position
				// floats and the fourth quaternion float.
				frames[i] = string.Join (" ", r.ReadSjis (15), r.ReadUInt32 (), r.ReadFloats (3).Sum (), r.ReadFloats (4)[3]);
				Assert.Equal (Enumerable.Range (0, 4).SelectMany (k => row.Skip (k).Concat (new byte[k])), r.ReadBytes (64));
			}

			Assert.Equal (new[] { "head 0 6 0.9", "head 10 15 0.9", "centerR2 5 0 0.9", "centerT2 5 1 1", "centerR1 10 0 0.9", "centerT1 10 2 1", "center 15 3 0.9", "upperR1 0 0 0.9", "upperT1 0 1 1", "upper 5 2 0.9", "root 0 1 0.9" }, frames);
			Assert.Equal ("1 blink 20 0.5", string.Join (" ", r.ReadInt32 (), r.ReadSjis (15), r.ReadUInt32 (), r.ReadSingle ()));
			// Skips the 12 zero bytes that VmdDocument.Write puts between the morph frames and the
			// property frames.
			r.Skip (12);
			Assert.Equal ("1 0 1 1 legIK 0", string.Join (" ", r.ReadInt32 (), r.ReadUInt32 (), r.ReadByte (), r.ReadInt32 (), r.ReadSjis (20), r.ReadByte ()));
			Assert.True (r.AtEnd);
		}

		[Fact]
		public void StageBonesGoIntoPmx ()
		{
			var bytes = Run ("model.pmx") ("model.motion.pmx");
			var pmx = PmxDocument.Parse (new MemoryStream (bytes));

			Assert.Contains (",centerT2<root~:1f,centerT1<centerT2~:1f,centerR2<centerT1~:1f,centerR1<centerT1~centerR2:31f,center<centerT1~centerR1:31f,upperR1<center~:81a,upper<center~upperR1:b1a,", Join (pmx.Bones, i => i.Name + "<" + i.ParentBone?.Name + "~" + i.AffectedBone?.Name + ":" + ((int)i.Capabilities).ToString ("x")));
			Assert.Equal ("center,center,centerR2,centerR1,centerT2,centerT1,", Describe (pmx.DisplayList[3]));
			Assert.Equal ("多段行,rootT1,rootR1,", Describe (pmx.DisplayList[2]));
			Assert.Equal (PmxIndexSize.Byte2, pmx.Header.BoneIndexSize);
			// With 2-byte bone indices, offsets 70 and 72 are each read as a 16-bit index into the
			// bone list.
			Assert.Equal ("center head", pmx.Bones[BitConverter.ToInt16 (bytes, 70)].Name + " " + pmx.Bones[BitConverter.ToInt16 (bytes, 72)].Name);
		}

		[Fact]
		public void StageBonesGoIntoPmd ()
		{
			var bytes = Run ("model.pmd") ("model.motion.pmd");
			var pmd = PmdDocument.Parse (new MemoryStream (bytes));

			Assert.Contains (",centerT1<root:1/,centerT2<centerT1:1/,center<centerT2:1/centerE,centerR1<center:0/,centerR2<centerR1:0/,", Join (pmd.Bones, i => i.Name + "<" + i.ParentBone?.Name + ":" + (int)i.Kind + "/" + i.EnglishName));
			Assert.Equal ("center,center,centerR1,centerR2,centerT1,centerT2,", Describe (pmd.BoneDisplayList[0]));
			Assert.Equal ("多段行,rootT1,rootR1,", Describe (pmd.BoneDisplayList[2]));
			// The .pmd output always uses 2-byte bone indices, so the two 16-bit values at offsets
			// 319 and 321 are read as indices into the bone list.
			Assert.Equal ("head center", pmd.Bones[BitConverter.ToInt16 (bytes, 319)].Name + " " + pmd.Bones[BitConverter.ToInt16 (bytes, 321)].Name);
		}
	}
}
