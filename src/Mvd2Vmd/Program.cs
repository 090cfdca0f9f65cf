/*
 * Converts an MVD motion file into a VMD motion, and can rewrite PMX or PMD models given on the
 * command line so they gain extra per-stage bones with "T" and "R" suffixes. Main loads the MVD
 * once and passes it to ProcessPmx or ProcessPmd for each model argument, then to ProcessMvd. Only
 * the first MVD object is read, and its name list maps bone, morph and IK keys to names. GetStages
 * lists the multi-stage bones that both model rewrites insert bones for.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Linearstar.Keystone.IO;
using Linearstar.Keystone.IO.MikuMikuMoving;
using Linearstar.Keystone.IO.MikuMikuDance;
using Linearstar.Lavis.Collections;

namespace Mvd2Vmd
{
	class Program
	{
		const bool isMmd = true;

		/// <summary>
		/// One stage of a bone whose StageCount is above one, as yielded by GetStages; the model
		/// rewrites read BoneName, StageId and StageCount.
		/// </summary>
		class MvdStageInfo
		{
			public string BoneName { get; set; }
			public string StageName { get; set; }
			public int StageId { get; set; }
			public int StageCount { get; set; }
			public bool IsRotationAffected { get; set; }
			public bool IsMovementAffected { get; set; }
		}

		/// <summary>
		/// Single makes the constructor throw when the object has no MvdNameList section or more
		/// than one.
		/// </summary>
		class MvdInfo
		{
			public MvdNameList NameList { get; set; }
			public MvdInfo (MvdObject mvd)
			{
				var nameLists = mvd.Sections.OfType<MvdNameList> ();

				this.NameList = nameLists.Single ();
			}
		}

		static void Main(string[] args)
		{
			// Single throws unless exactly one argument has a .mvd extension (compared in lower
			// case), so the motion file is required; other arguments are matched by extension and
			// any others are skipped.
			var mvdPath = args.Single (i => Path.GetExtension(i).ToLower() == ".mvd");
			MvdDocument mvd = LoadMvd(mvdPath);

			foreach (var i in args)
				switch (Path.GetExtension(i).ToLower())
				{
				case ".pmx":
					var pmx = ProcessPmx (mvd, i);
					// The output goes beside the model with the motion's file name spliced in,
					// e.g. model.pmx with dance.mvd becomes model.dance.pmx; File.Create
					// overwrites an existing file.
					using (var pmxStream = File.Create (Path.ChangeExtension (i, "." + Path.GetFileNameWithoutExtension (mvdPath) + ".pmx")))
						pmx.Write (pmxStream);

					break;
				case ".pmd":
					var pmd = ProcessPmd (mvd, i);

					using (var pmdStream = File.Create (Path.ChangeExtension (i, "." + Path.GetFileNameWithoutExtension (mvdPath) + ".pmd")))
						pmd.Write (pmdStream);

					break;
				}
			{
				// The VMD is written after every model, to the MVD path with its extension
				// replaced, e.g. dance.mvd becomes dance.vmd.
				var vmd = ProcessMvd (mvd);
				
				using (var vmdStream = File.Create (Path.ChangeExtension (mvdPath, ".vmd")))
					vmd.Write (vmdStream);
			}
		}
		
		static MvdDocument LoadMvd (string path)
		{
			using (var mvdStream = File.OpenRead (path))
			{
				return MvdDocument.Parse (mvdStream);
			}
		}

		/// <summary>
		/// Each bone, morph and property frame of the first object becomes one or two VMD frames;
		/// times are multiplied by 30 divided by KeyFps and cast to uint, so a KeyFps of 30 leaves
		/// them unchanged.
		/// </summary>
		static VmdDocument ProcessMvd (MvdDocument mvd)
		{
			var info = GetMvdInfo(mvd.Objects.First());
			var obj = mvd.Objects.First ();
			var result = new VmdDocument { ModelName = obj.ObjectName };

			foreach (var bone in obj.Sections.OfType<MvdBoneData> ())
				foreach (var frame in bone.Frames)
				{
					var name = info.NameList.Names [bone.Key];

					// With StageCount 4, stage 3 is keyed under the plain bone name with both
					// position and rotation, while stages 1 and 2 are split into an R frame
					// holding only the rotation and a T frame holding only the position.
					if (frame.StageId > 0)
						if (frame.StageId == bone.StageCount - 1) // tip bone
							result.BoneFrames.Add (new VmdBoneFrame
							{
								FrameTime = (uint)(frame.FrameTime * (30/obj.KeyFps)),
								Name = name,
								Position = frame.Position,
								Quaternion = frame.Quaternion,
								RotationInterpolation = frame.RotationInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								XInterpolation = frame.XInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								YInterpolation = frame.YInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								ZInterpolation = frame.ZInterpolation.Select (i => ConvertInterpolation (i)).ToArray ()
							});
						else
						{
							// Suffixes count down from the top, e.g. StageCount 4 and StageId 1
							// give reverseIndex 2, so the frames are named R2 and T2.
							var reverseIndex = bone.StageCount - frame.StageId - 1;

							result.BoneFrames.Add (new VmdBoneFrame
							{
								FrameTime = (uint)(frame.FrameTime * (30/obj.KeyFps)),
								Name = name + "R" + reverseIndex,
								Quaternion = frame.Quaternion,
								RotationInterpolation = frame.RotationInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								XInterpolation = frame.XInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								YInterpolation = frame.YInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								ZInterpolation = frame.ZInterpolation.Select (i => ConvertInterpolation (i)).ToArray ()
							});

							result.BoneFrames.Add (new VmdBoneFrame
							{
								FrameTime = (uint)(frame.FrameTime * (30/obj.KeyFps)),
								Name = name + "T" + reverseIndex,
								Position = frame.Position,
								RotationInterpolation = frame.RotationInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								XInterpolation = frame.XInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								YInterpolation = frame.YInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								ZInterpolation = frame.ZInterpolation.Select (i => ConvertInterpolation (i)).ToArray ()
							});
						}
					else
					{
						// Any StageId not above zero takes this branch; when the bone has stages,
						// it gets the highest suffix, e.g. StageCount 4 gives R3 and T3. A
						// single-stage bone keeps its plain name.
						if (bone.StageCount > 1)
						{
							var index = bone.StageCount - 1;

							result.BoneFrames.Add (new VmdBoneFrame
							{
								FrameTime = (uint)(frame.FrameTime * (30/obj.KeyFps)),
								Name = name + "R" + index,
								Quaternion = frame.Quaternion,
								RotationInterpolation = frame.RotationInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								XInterpolation = frame.XInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								YInterpolation = frame.YInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								ZInterpolation = frame.ZInterpolation.Select (i => ConvertInterpolation (i)).ToArray ()
							});

							result.BoneFrames.Add (new VmdBoneFrame
							{
								FrameTime = (uint)(frame.FrameTime * (30/obj.KeyFps)),
								Name = name + "T" + index,
								Position = frame.Position,
								RotationInterpolation = frame.RotationInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								XInterpolation = frame.XInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								YInterpolation = frame.YInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								ZInterpolation = frame.ZInterpolation.Select (i => ConvertInterpolation (i)).ToArray ()
							});
						}
						else
							result.BoneFrames.Add (new VmdBoneFrame
							{
								FrameTime = (uint)(frame.FrameTime * (30/obj.KeyFps)),
								Name = name,
								Position = frame.Position,
								Quaternion = frame.Quaternion,
								RotationInterpolation = frame.RotationInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								XInterpolation = frame.XInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								YInterpolation = frame.YInterpolation.Select (i => ConvertInterpolation (i)).ToArray (),
								ZInterpolation = frame.ZInterpolation.Select (i => ConvertInterpolation (i)).ToArray ()
							});
					}
				}

			foreach (var morph in obj.Sections.OfType<MvdMorphData> ())
				foreach (var frame in morph.Frames)
				{
					result.MorphFrames.Add (new VmdMorphFrame
					{
						FrameTime = (uint)(frame.FrameTime * (30/obj.KeyFps)),
						Name = info.NameList.Names [morph.Key],
						Weight = frame.Weight
					});
				}

			foreach (var propertyData in obj.Sections.OfType<MvdModelPropertyData> ())
				foreach (var frame in propertyData.Frames)
				{
					result.PropertyFrames.Add (new VmdPropertyFrame
					{
						FrameTime = (uint)(frame.FrameTime * (30 / obj.KeyFps)),
						IKEnabled = propertyData.IKBones.Zip (frame.IKEnabled, (i, j) => Tuple.Create (i, j)).ToDictionary (i => info.NameList.Names[i.Item1], i => i.Item2),
						IsVisible = frame.Visible
					});
				}

			return result;
		}

		static VmdInterpolationPoint ConvertInterpolation (MvdInterpolationPoint mvdip)
		{
			return new VmdInterpolationPoint (mvdip.X, mvdip.Y);
		}

		static MvdInfo GetMvdInfo (MvdObject mvd)
		{
			return new MvdInfo (mvd);
		}

		static PmdDocument ProcessPmd (MvdDocument mvd, string model)
		{
			PmdDocument result;
			List<PmdBone> customDisplayList = null;

			using (var stream = File.OpenRead(model))
				result = PmdDocument.Parse (stream);

			// ToDictionary throws on duplicate bone names, so each model bone must have a unique
			// name.
			var pmdBones = result.Bones.ToDictionary (i => i.Name);

			var namedStages = new HashSet<string> ();

			foreach (var stage in GetStages (mvd).Where (i => pmdBones.ContainsKey(i.BoneName)))
			{
				var bone = pmdBones [stage.BoneName];
				var boneIndex = result.Bones.IndexOf (bone);

				var newBone = new PmdBone
				{
					Name = stage.BoneName + "T" + stage.StageId,
					ParentBone = namedStages.Contains(stage.BoneName) ? result.Bones[boneIndex - 1] : bone.ParentBone,
					Position = bone.Position,
					ConnectedToOrAssociatedBone = bone,
					Kind = PmdBoneKind.RotatingMovingPart
				};

				namedStages.Add(stage.BoneName);

				InsertPmdBone (result, ref customDisplayList, stage, bone, boneIndex, newBone);

				// Re-parenting after insertion puts the original bone at the end of the T chain.
				bone.ParentBone = newBone;
			}

			foreach (var stage in GetStages(mvd).Where (i => pmdBones.ContainsKey(i.BoneName)))
			{
				var bone = pmdBones [stage.BoneName];
				var boneIndex = result.Bones.IndexOf (bone);

				var newBone = new PmdBone
				{
					Name = stage.BoneName + "R" + stage.StageId,
					Position = bone.Position,
					ConnectedToOrAssociatedBone = bone,
					Kind = PmdBoneKind.RotatingPart
				};

				// R bones go after the original bone at an offset of StageId. Their parent is
				// whatever bone sits just before that slot, so the chain bone, R1, R2 depends on
				// GetStages yielding stage ids in rising order.
				InsertPmdBone (result, ref customDisplayList, stage, bone, boneIndex + stage.StageId, newBone, -1);

				newBone.ParentBone = result.Bones [boneIndex + stage.StageId - 1];
			}

			if (customDisplayList != null)
				result.BoneDisplayList.Add (new PmdDisplayList
				{
					Name = "多段行",
					Bones = customDisplayList
				});

			return result;
		}

		/// <summary>
		/// customDisplayList is passed by ref so a list created here on first need reaches the
		/// caller, which then adds it to the document.
		/// </summary>
		static void InsertPmdBone (PmdDocument pmd, ref List<PmdBone> customDisplayList, MvdStageInfo stage, PmdBone targetBone, int targetIndex, PmdBone newBone, int offset = 0)
		{
			pmd.Bones.Insert (targetIndex, newBone);
			
			if (stage.StageId > 0)
			{
				foreach (var displayList in pmd.BoneDisplayList)
				{
					if (displayList.Bones.Contains (targetBone))
					{
						// Only the first display list that holds the target bone gets the new
						// bone, placed StageId entries after it; the method then returns.
						displayList.Bones.Insert (displayList.Bones.IndexOf (targetBone) + stage.StageId, newBone);
						return;
					}
				}

				// New bones that no existing display list holds are gathered into one extra list,
				// created on first use.
				if (customDisplayList == null)
					customDisplayList = new List<PmdBone> ();

				customDisplayList.Add (newBone);
			}
		}

		static PmxDocument ProcessPmx (MvdDocument mvd, string model)
		{
			PmxDocument result;
			PmxDisplayList customDisplayList = null;

			using (var stream = File.OpenRead(model))
				result = PmxDocument.Parse (stream);

			var pmxBones = result.Bones.ToDictionary (i => i.Name);

			// Only stages of bones that can move get a T bone.
			foreach (var stage in GetStages(mvd).Where (i => pmxBones.ContainsKey(i.BoneName) && pmxBones[i.BoneName].Capabilities.HasFlag(PmxBoneCapabilities.CanMove)))
			{
				var bone = pmxBones [stage.BoneName];
				var boneIndex = result.Bones.IndexOf (bone);
				// Suffixes count down, e.g. StageCount 4 and StageId 1 give T3.
				var reverseStageId = stage.StageCount - stage.StageId;

				var newBone = new PmxBone
				{
					Name = stage.BoneName + "T" + reverseStageId,
					EnglishName = bone.EnglishName + "T" + reverseStageId,

					ParentBone = bone.ParentBone,
					Position = bone.Position,
					Priority = bone.Priority,
					Capabilities = bone.Capabilities,

					FixedAxis = bone.FixedAxis,
					LocalVectorX = bone.LocalVectorX,
					LocalVectorZ = bone.LocalVectorZ
				};

				// The XOR only runs after HasFlag confirms the bit is set, so each pair of lines
				// clears that flag.
				if (stage.StageId < 0)
				{
					if (newBone.Capabilities.HasFlag (PmxBoneCapabilities.IsVisible))
						newBone.Capabilities ^= PmxBoneCapabilities.IsVisible;

					if (newBone.Capabilities.HasFlag (PmxBoneCapabilities.IsControllable))
						newBone.Capabilities ^= PmxBoneCapabilities.IsControllable;
				}

				if (newBone.Capabilities.HasFlag (PmxBoneCapabilities.IsIK))
					newBone.Capabilities ^= PmxBoneCapabilities.IsIK;

				if (newBone.Capabilities.HasFlag (PmxBoneCapabilities.IsMoveInherit))
					newBone.Capabilities ^= PmxBoneCapabilities.IsMoveInherit;

				if (newBone.Capabilities.HasFlag (PmxBoneCapabilities.IsRotateInherit))
					newBone.Capabilities ^= PmxBoneCapabilities.IsRotateInherit;

				InsertPmxBone (result, ref customDisplayList, stage, bone, boneIndex, newBone);

				// The new T bone took the bone's old parent, so repeated stages chain T bones
				// between the original parent and the bone.
				bone.ParentBone = newBone;
			}

			foreach (var stage in GetStages(mvd).Where (i => pmxBones.ContainsKey(i.BoneName)))
			{
				var bone = pmxBones [stage.BoneName];
				var boneIndex = result.Bones.IndexOf (bone);
				var reverseStageId = stage.StageCount - stage.StageId;

				// The R bone copies the bone's current parent, AffectedBone and Capabilities.
				// Those fields were changed by the T loop and by earlier passes of this loop, so
				// later R bones inherit from the previous R bone.
				var newBone = new PmxBone
				{
					Name = stage.BoneName + "R" + reverseStageId,
					EnglishName = bone.EnglishName + "R" + reverseStageId,

					ParentBone = bone.ParentBone,
					Position = bone.Position,
					Priority = bone.Priority,

					AffectedBone = bone.AffectedBone,
					AffectionRate = bone.AffectionRate,

					Capabilities = bone.Capabilities,

					FixedAxis = bone.FixedAxis,
					LocalVectorX = bone.LocalVectorX,
					LocalVectorZ = bone.LocalVectorZ
				};

				if (stage.StageId < 0)
				{
					if (newBone.Capabilities.HasFlag (PmxBoneCapabilities.IsVisible))
						newBone.Capabilities ^= PmxBoneCapabilities.IsVisible;

					if (newBone.Capabilities.HasFlag (PmxBoneCapabilities.IsControllable))
						newBone.Capabilities ^= PmxBoneCapabilities.IsControllable;
				}

				if (newBone.Capabilities.HasFlag (PmxBoneCapabilities.IsIK))
					newBone.Capabilities ^= PmxBoneCapabilities.IsIK;

				// XOR here runs only when the flag is absent, so it sets the flag, as the OR does
				// for rotation inheritance.
				if (!bone.Capabilities.HasFlag (PmxBoneCapabilities.IsMoveInherit))
					bone.Capabilities ^= PmxBoneCapabilities.IsMoveInherit;

				if (!bone.Capabilities.HasFlag (PmxBoneCapabilities.IsRotateInherit))
					bone.Capabilities |= PmxBoneCapabilities.IsRotateInherit;

				// The original bone then follows the newest R bone at full rate; each pass
				// replaces the AffectedBone set by the one before.
				bone.AffectionRate = 1.0f;
				bone.AffectedBone = newBone;

				InsertPmxBone (result, ref customDisplayList, stage, bone, boneIndex, newBone);
			}

			// Index width follows the bone count, e.g. 200 bones need Byte2 and more than 32767
			// need Byte4.
			result.Header.BoneIndexSize = (result.Bones.Count > sbyte.MaxValue) ? ((result.Bones.Count > short.MaxValue) ? PmxIndexSize.Byte4 : PmxIndexSize.Byte2) : PmxIndexSize.Byte1;

			return result;
		}

		/// <summary>
		/// The new bone is added to every display list that holds a bone item for the target, not
		/// just the first.
		/// </summary>
		static void InsertPmxBone (PmxDocument pmx, ref PmxDisplayList customDisplayList, MvdStageInfo stage, PmxBone targetBone, int targetIndex, PmxBone newBone)
		{
			pmx.Bones.Insert (targetIndex, newBone);
			
			if (stage.StageId > 0)
			{
				// ToArray iterates a snapshot because the custom list may be inserted into
				// DisplayList during the loop.
				foreach (var displayList in pmx.DisplayList.ToArray ())
				{
					var item = displayList.Items.FirstOrDefault (i => i.Kind == PmxDisplayItemKind.Bone && ((PmxBoneDisplayItem)i).Bone == targetBone);
					if (item != null)
					{
						var itemIndex = displayList.Items.IndexOf (item) + stage.StageId;

						var layer = displayList.Items;
						
						// Bones that would land in a special list go to the end of the custom list
						// instead. That list is created on first use and inserted at position 2,
						// so DisplayList must already hold at least two entries.
						if (displayList.IsSpecial)
						{
							if (customDisplayList == null)
								pmx.DisplayList.Insert (2, customDisplayList = new PmxDisplayList { Name = "多段行", EnglishName = "Layers" });

							layer = customDisplayList.Items;
							itemIndex = layer.Count;
						}

						layer.Insert(itemIndex, new PmxBoneDisplayItem { Bone = newBone });
					}
				}
			}
		}

		/// <summary>
		/// The iterator is lazy, so each enumeration reads the first object again and builds a
		/// fresh MvdInfo.
		/// </summary>
		static IEnumerable<MvdStageInfo> GetStages (MvdDocument mvd)
		{
			var mvdInfo = GetMvdInfo(mvd.Objects.First());

			foreach (var bone in mvd.Objects.First().Sections.OfType<MvdBoneData> ().Where (i => i.StageCount > 1))
			{
				var boneName = mvdInfo.NameList.Names [bone.Key];
				
				// Frames with StageId above zero are grouped by StageId, and only the first frame
				// per id is kept, in frame order; stage 0 never yields a stage.
				foreach (var frame in bone.Frames.Where (i => i.StageId > 0).Distinct(new InstantEqualityComparer<MvdBoneFrame>(i => i.StageId)))
				{
					var stageName = frame.GetName (mvdInfo.NameList, bone);

					yield return new MvdStageInfo
					{
						BoneName = boneName,
						StageName = stageName,
						StageId = frame.StageId,
						StageCount = bone.StageCount,
						IsRotationAffected = true,
						IsMovementAffected = true
					};
				}
			}
		}
	}
}
