/*
 * Writes a JSON record of the current run at save time and plays it back at load time in two
 * steps. Capture builds the record from the player body, the companion mod's seed fields (read by
 * reflection), the world depth counters and a gzip-compressed fluid grid, then returns it as UTF-8
 * bytes. Restore first clears all pending values, then parses the slot's record, picks the seed
 * provider, passes seedless metadata to the companion mod and parks depth, position and fluid in
 * static fields. The Harmony postfix on FinishWorldGeneration wraps the generation coroutine, so
 * fluid and position are applied two frames after it ends. ApplyPendingWorldIdentity consumes the
 * parked depth values separately.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SaveManager
{
	internal static class SaveStateBridge
	{
		/// <summary>
		/// AnyStatic also matches private members of the companion mod's types. PublicStatic
		/// restricts the lookup to public ones.
		/// </summary>
		private const BindingFlags AnyStatic = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
		private const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;

		/// <summary>
		/// Restore sets this. It is cleared only once ApplyPendingPosition has really moved the
		/// body, so a call made before the camera exists leaves it pending for a later try.
		/// </summary>
		internal static Vector3? PendingPlayerPosition;
		/// <summary>
		/// Kept in step with PendingPlayerPosition. Together with WorldStateRestorePending it
		/// decides whether the postfix wraps the generation coroutine.
		/// </summary>
		internal static bool PositionRestorePending;
		/// <summary>
		/// Holds a depth from the record that has passed the 0 to 11 check.
		/// ApplyPendingWorldIdentity applies it once and then clears it.
		/// </summary>
		private static int? _pendingBiomeDepth;
		private static int? _pendingTotalTraveled;
		/// <summary>
		/// Decoded fluid grid indexed [x, y], width by height. While it is non-null, a world-state
		/// restore counts as pending.
		/// </summary>
		private static byte[,] _pendingFluid;
		/// <summary>
		/// Holds only types that were found. A name that is not found is searched again on each
		/// call, so a type from an assembly loaded later can still be resolved.
		/// </summary>
		private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

		internal static bool WorldStateRestorePending
		{
			get { return _pendingFluid != null; }
		}

		/// <summary>
		/// When the companion's CurrentSaveFile field exists, points it at the fixed name
		/// "save.sv". Any failure is only logged, so loading continues.
		/// </summary>
		internal static void SelectRootSave()
		{
			try
			{
				FieldInfo currentSaveFile = FindType("QoL_Unknown.SaveManager")?.GetField("CurrentSaveFile", AnyStatic);
				if (currentSaveFile != null)
				{
					currentSaveFile.SetValue(null, "save.sv");
				}
			}
			catch (Exception ex)
			{
				Log.Warn("同步 QoL 当前存档文件名失败：" + ex.Message);
			}
		}

		/// <summary>
		/// Throws when there is no player body, so no half-built record is produced. Defaults are
		/// filled in first so that every key exists even without the companion mod.
		/// </summary>
		internal static byte[] Capture()
		{
			if (PlayerCamera.main == null || PlayerCamera.main.body == null)
			{
				throw new InvalidOperationException("无法获取玩家身体，拒绝捕获不完整存档状态");
			}
			Body body = PlayerCamera.main.body;
			Vector3 startPosition = body.transform.position;
			JObject metadata = new JObject
			{
				["PlayerPosition"] = new JObject { ["x"] = startPosition.x, ["y"] = startPosition.y, ["z"] = startPosition.z },
				["UseVanillaLayerSpawn"] = false,
				["SeedInput"] = "",
				["IsSeeded"] = false,
				["SeedValue"] = 0,
				["SeedFormatVersion"] = 0,
				["LocationName"] = string.Empty,
				["Timestamp"] = DateTime.Now.ToString("g"),
				["BiomeIndex"] = 0,
				["RadLinePosY"] = 0f,
				["RadLineActive"] = false,
				["RadLineRemainingSeconds"] = JValue.CreateNull(),
				["IGTSeconds"] = 0f,
				["RTASeconds"] = 0f,
				["LoadedFromMenu"] = false,
				["SavedDuringMultiplayer"] = false,
				["SaveKind"] = "Singleplayer"
			};

			// The lookup happens only when the companion is installed. Every later use of
			// seedManager tolerates null.
			Type seedManager = IndependentSeedSystem.HasQoLInstalled() ? FindType("QoL_Unknown.SeedManager") : null;
			if (seedManager != null && IndependentSeedSystem.HasQoLSeedApi())
			{
				metadata["SeedInput"] = ReadStatic(seedManager, "InputString", "");
				metadata["SeedValue"] = ReadStatic(seedManager, "CurrentSeed", 0);
				metadata["SeedFormatVersion"] = ReadStatic(seedManager, "SeedFormatVersion", 0);
				metadata["IsSeeded"] = ReadStatic(seedManager, "IsSeeded", false);
			}

			try
			{
				// A non-null result replaces the whole default object with the companion's
				// serialized metadata. The seed fields are therefore copied again from SeedManager
				// just below, and position and UseVanillaLayerSpawn are restored after this block.
				object baseMetadata = IndependentSeedSystem.HasQoLInstalled() ? InvokeStatic("QoL_Unknown.MultiplayerSaveBundle", "BuildBaseMetadata") : null;
				if (baseMetadata != null)
				{
					metadata = JObject.FromObject(baseMetadata);
					object isSeeded = seedManager?.GetField("IsSeeded", PublicStatic)?.GetValue(null);
					if (isSeeded != null)
					{
						metadata["IsSeeded"] = JToken.FromObject(isSeeded);
					}
					object formatVersion = seedManager?.GetField("SeedFormatVersion", AnyStatic)?.GetValue(null);
					if (formatVersion != null)
					{
						metadata["SeedFormatVersion"] = JToken.FromObject(formatVersion);
					}
					object inputString = seedManager?.GetField("InputString", AnyStatic)?.GetValue(null);
					object currentSeed = seedManager?.GetField("CurrentSeed", AnyStatic)?.GetValue(null);
					if (inputString != null)
					{
						metadata["SeedInput"] = JToken.FromObject(inputString);
					}
					if (currentSeed != null)
					{
						metadata["SeedValue"] = JToken.FromObject(currentSeed);
					}
					// These provider choices are provisional. The final provider block further
					// down decides again and may overwrite them.
					if (isSeeded is bool seeded && seeded && IndependentSeedSystem.UseQoLProvider)
					{
						metadata["SeedProvider"] = "QoL_Unknown";
					}
					else if (IndependentSeedSystem.ShouldSeedTerrain && IndependentSeedSystem.IsSeeded)
					{
						IndependentSeedSystem.CaptureInto(metadata);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warn("QoL 元数据捕获失败，保留兼容的坐标/种子字段：" + ex.Message);
			}

			// Rewritten after the possible replacement, so the stored position always comes from
			// the live body rather than from the companion metadata.
			if (body != null)
			{
				Vector3 position = body.transform.position;
				metadata["PlayerPosition"] = new JObject { ["x"] = position.x, ["y"] = position.y, ["z"] = position.z };
			}
			if (!metadata.ContainsKey("UseVanillaLayerSpawn"))
			{
				metadata["UseVanillaLayerSpawn"] = false;
			}

			// Final seed decision, in three cases. With terrain seeding off, the provider is
			// Vanilla and the seed fields are zeroed. If the companion provider is active and
			// seeded, its values are copied under "QoL_Unknown". Otherwise IndependentSeedSystem
			// writes its own fields.
			if (!IndependentSeedSystem.ShouldSeedTerrain)
			{
				metadata["SeedProvider"] = "Vanilla";
				metadata["SeedInput"] = "";
				metadata["IsSeeded"] = false;
				metadata["SeedValue"] = 0;
				metadata["SeedFormatVersion"] = 0;
			}
			else if (seedManager != null && IndependentSeedSystem.UseQoLProvider && ReadStatic(seedManager, "IsSeeded", false))
			{
				metadata["SeedInput"] = ReadStatic(seedManager, "InputString", "");
				metadata["SeedValue"] = ReadStatic(seedManager, "CurrentSeed", 0);
				metadata["SeedFormatVersion"] = ReadStatic(seedManager, "SeedFormatVersion", 0);
				metadata["IsSeeded"] = true;
				metadata["SeedProvider"] = "QoL_Unknown";
			}
			else
			{
				IndependentSeedSystem.CaptureInto(metadata);
			}

			// BiomeIndex repeats biomeDepth. Restore reads back only WorldBiomeDepth and
			// WorldTotalTraveled.
			if (WorldGeneration.world != null)
			{
				metadata["WorldBiomeDepth"] = WorldGeneration.world.biomeDepth;
				metadata["WorldTotalTraveled"] = WorldGeneration.world.totalTraveled;
				metadata["BiomeIndex"] = WorldGeneration.world.biomeDepth;
			}

			// Fluid is saved under the same condition Restore uses to read it back: terrain
			// seeding on and the companion provider not in use.
			if (IndependentSeedSystem.ShouldSeedTerrain && !IndependentSeedSystem.UseQoLProvider && FluidManager.main?.fluid != null)
			{
				byte[,] fluid = FluidManager.main.fluid;
				using (MemoryStream buffer = new MemoryStream())
				{
					// leaveOpen is true, and disposing the gzip stream flushes its last block.
					// This is why ToArray is called only after the inner using ends.
					using (GZipStream gzip = new GZipStream(buffer, CompressionMode.Compress, true))
					{
						// Writes rows y by y, x from 0 to width minus 1. For a 3 by 2 grid the
						// byte order is [0,0] [1,0] [2,0] [0,1] [1,1] [2,1], which Restore reads
						// back in the same order.
						byte[] row = new byte[fluid.GetLength(0)];
						for (int y = 0; y < fluid.GetLength(1); y++)
						{
							for (int x = 0; x < row.Length; x++)
							{
								row[x] = fluid[x, y];
							}
							gzip.Write(row, 0, row.Length);
						}
					}
					// Version 1 is the only value Restore accepts.
					metadata["WorldFluid"] = new JObject
					{
						["Version"] = 1,
						["Width"] = fluid.GetLength(0),
						["Height"] = fluid.GetLength(1),
						["GzipBase64"] = Convert.ToBase64String(buffer.ToArray())
					};
				}
			}

			if (metadata["UseVanillaLayerSpawn"] == null)
			{
				metadata["UseVanillaLayerSpawn"] = false;
			}
			// Only builds the bytes. Writing them to the slot is left to the caller.
			return Encoding.UTF8.GetBytes(metadata.ToString(Formatting.Indented));
		}

		/// <summary>
		/// Clears every pending value, both this class's and the companion's, before it checks the
		/// slot name. An invalid name therefore throws with nothing stale left behind. A missing or
		/// unparsable record leaves state null, and the load goes on without it.
		/// </summary>
		internal static void Restore(string slotName)
		{
			IndependentSeedSystem.ResetForNextLoad();
			PendingPlayerPosition = null;
			PositionRestorePending = false;
			_pendingBiomeDepth = null;
			_pendingTotalTraveled = null;
			_pendingFluid = null;
			ClearQoLPendingState();
			ClearQoLInDepthPending();
			if (string.IsNullOrEmpty(slotName) || !Paths.IsValidSlotName(slotName))
			{
				throw new ArgumentException("无效的存档槽名称", "slotName");
			}

			JObject state = null;
			string statePath = Paths.SlotState(slotName);
			try
			{
				if (File.Exists(statePath))
				{
					state = JObject.Parse(Encoding.UTF8.GetString(FsUtil.ReadFile(statePath)));
				}
			}
			catch (Exception ex)
			{
				Log.Warn("读取存档状态旁车失败，继续按原版读档：" + ex.Message);
			}

			// A missing key and any provider string other than the three recognised ones both pass
			// null to SelectLoadProvider.
			string provider = (state != null ? state.Value<string>("SeedProvider") : null) ?? string.Empty;
			bool ownProvider = string.Equals(provider, "SaveManager", StringComparison.Ordinal);
			IndependentSeedSystem.SelectLoadProvider(string.Equals(provider, "QoL_Unknown", StringComparison.Ordinal) || ownProvider || string.Equals(provider, "Vanilla", StringComparison.Ordinal) ? provider : null);
			Log.Info("存档种子提供方：" + (string.IsNullOrWhiteSpace(provider) ? "legacy/config default" : provider) + "；当前 RNG owner=" + IndependentSeedSystem.EffectiveProvider);

			Type saveMetadataType = IndependentSeedSystem.HasQoLInstalled() ? FindType("QoL_Unknown.SaveMetadata") : null;
			Type bundleType = IndependentSeedSystem.HasQoLInstalled() ? FindType("QoL_Unknown.MultiplayerSaveBundle") : null;
			// Runs only when both the companion type and a record exist. Seed keys are removed
			// first because IndependentSeedSystem.Restore handles the seed next.
			// ApplyMetadataForLoad is preferred, and the patcher fields are written only when that
			// method is absent.
			if (saveMetadataType != null && state != null)
			{
				try
				{
					object metadata = CloneMetadataWithoutSeed(state).ToObject(saveMetadataType);
					MethodInfo applyForLoad = bundleType?.GetMethod("ApplyMetadataForLoad", AnyStatic);
					if (applyForLoad != null)
					{
						applyForLoad.Invoke(null, new object[] { metadata });
					}
					else
					{
						ApplyMetadataViaPatcher(saveMetadataType, metadata);
					}
				}
				catch (Exception ex)
				{
					Log.Warn("应用 QoL 存档元数据失败：" + ex.Message);
				}
			}

			IndependentSeedSystem.Restore(state == null ? null : new JObjectAdapter(state));

			if (state != null)
			{
				try
				{
					// Accepts only integer tokens. A depth outside 0 to 11, such as 12 or -1, is
					// dropped, so the generated depth stays. totalTraveled has no range check.
					if (state["WorldBiomeDepth"]?.Type == JTokenType.Integer)
					{
						int depth = state.Value<int>("WorldBiomeDepth");
						if (depth >= 0 && depth <= 11)
						{
							_pendingBiomeDepth = depth;
						}
					}
					if (state["WorldTotalTraveled"]?.Type == JTokenType.Integer)
					{
						_pendingTotalTraveled = state.Value<int>("WorldTotalTraveled");
					}
					JToken vanillaSpawnToken = state["UseVanillaLayerSpawn"];
					// A true UseVanillaLayerSpawn skips the position restore. The lowercase
					// "playerPosition" key is also accepted; x and y are required and z defaults
					// to 0.
					bool useVanillaSpawn = vanillaSpawnToken != null && vanillaSpawnToken.Value<bool>();
					JToken position = state["PlayerPosition"] ?? state["playerPosition"];
					if (!useVanillaSpawn && position != null && position["x"] != null && position["y"] != null)
					{
						PendingPlayerPosition = new Vector3(position.Value<float>("x"), position.Value<float>("y"), position["z"] != null ? position.Value<float>("z") : 0f);
						PositionRestorePending = true;
					}
				}
				catch (Exception ex)
				{
					Log.Warn("解析存档坐标失败：" + ex.Message);
				}
			}

			if (IndependentSeedSystem.ShouldSeedTerrain && !IndependentSeedSystem.UseQoLProvider)
			{
				JObject fluidState = state?["WorldFluid"] as JObject;
				if (fluidState != null)
				{
					try
					{
						int width = fluidState.Value<int>("Width");
						int height = fluidState.Value<int>("Height");
						string encoded = fluidState.Value<string>("GzipBase64");
						// Width times height is computed in long so the limit check cannot wrap.
						// For example, 70000 × 70000 = 4.9e9 would overflow int but is correctly
						// rejected against 16777216.
						if (fluidState.Value<int>("Version") != 1 || width <= 0 || height <= 0 || (long)width * height > 16777216L || encoded == null || encoded.Length > 24000000)
						{
							throw new InvalidDataException("Invalid fluid snapshot dimensions/version");
						}
						byte[,] fluid = new byte[width, height];
						using (MemoryStream buffer = new MemoryStream(Convert.FromBase64String(encoded)))
						{
							using (GZipStream gzip = new GZipStream(buffer, CompressionMode.Decompress))
							{
								byte[] row = new byte[width];
								for (int y = 0; y < height; y++)
								{
									// Read may return fewer bytes than requested, so each row is
									// filled in a loop. A return of zero means the stream ended
									// early.
									int filled = 0;
									while (filled < width)
									{
										int read = gzip.Read(row, filled, width - filled);
										if (read == 0)
										{
											throw new InvalidDataException("Truncated fluid snapshot");
										}
										filled += read;
									}
									for (int x = 0; x < width; x++)
									{
										fluid[x, y] = row[x];
									}
								}
								// Any byte left after width × height bytes rejects the snapshot.
								// Every exception in this block leaves _pendingFluid null, so the
								// generated fluid stays.
								if (gzip.ReadByte() != -1)
								{
									throw new InvalidDataException("Oversized fluid snapshot");
								}
							}
						}
						// Assigned only after a complete decode, so a partial grid never becomes
						// pending.
						_pendingFluid = fluid;
					}
					catch (Exception ex)
					{
						Log.Warn("恢复流体快照失败，保留生成结果：" + ex.Message);
					}
				}
			}
			SelectRootSave();
		}

		/// <summary>
		/// Clears the pending grid before any check, so it runs at most once even when it bails
		/// out. Both dimensions must match exactly; because they do, Array.Copy's flat element
		/// order maps each [x, y] onto the same cell.
		/// </summary>
		internal static void ApplyPendingWorldState()
		{
			byte[,] snapshot = _pendingFluid;
			_pendingFluid = null;
			if (snapshot == null)
			{
				return;
			}
			byte[,] current = FluidManager.main?.fluid;
			if (current == null || snapshot.GetLength(0) != current.GetLength(0) || snapshot.GetLength(1) != current.GetLength(1))
			{
				Log.Warn("流体快照尺寸与当前地图不符，保留生成结果");
				return;
			}
			Array.Copy(snapshot, current, snapshot.Length);
		}

		/// <summary>
		/// Fallback used when the companion lacks ApplyMetadataForLoad: it writes the companion's
		/// pending load fields directly. Null metadata resets them instead. The load position stays
		/// null when vanilla spawn is requested or no position is stored, and ToVector3 is found on
		/// the position object by reflection.
		/// </summary>
		private static bool ApplyMetadataViaPatcher(Type saveMetadata, object metadata)
		{
			Type patcher = FindType("QoL_Unknown.SaveSystemPatcher");
			if (patcher == null)
			{
				return false;
			}
			try
			{
				if (metadata == null)
				{
					FindType("QoL_Unknown.SeedManager")?.GetMethod("SetSeed", PublicStatic)?.Invoke(null, new object[] { "" });
					SetStatic(patcher, "PendingLoadPosition", null);
					SetStatic(patcher, "PendingRadLineY", null);
					SetStatic(patcher, "PendingRadLineActive", null);
					SetStatic(patcher, "PendingRadLineRemainingSeconds", null);
					SetStatic(patcher, "PendingIGTSeconds", null);
					SetStatic(patcher, "PendingRTASeconds", null);
					SetStatic(patcher, "LoadedFromMenu", false);
					ApplySeed(saveMetadata, null, null);
					return true;
				}
				ApplySeed(saveMetadata, metadata, null);
				object playerPosition = saveMetadata.GetField("PlayerPosition")?.GetValue(metadata);
				object vanillaSpawn = saveMetadata.GetField("UseVanillaLayerSpawn")?.GetValue(metadata);
				object loadPosition = (vanillaSpawn is bool useVanilla && useVanilla) || playerPosition == null
					? null
					: playerPosition.GetType().GetMethod("ToVector3")?.Invoke(playerPosition, null);
				SetStatic(patcher, "PendingLoadPosition", loadPosition);
				SetStatic(patcher, "PendingRadLineY", saveMetadata.GetField("RadLinePosY")?.GetValue(metadata));
				SetStatic(patcher, "PendingRadLineActive", saveMetadata.GetField("RadLineActive")?.GetValue(metadata));
				SetStatic(patcher, "PendingRadLineRemainingSeconds", saveMetadata.GetField("RadLineRemainingSeconds")?.GetValue(metadata));
				SetStatic(patcher, "PendingIGTSeconds", saveMetadata.GetField("IGTSeconds")?.GetValue(metadata));
				SetStatic(patcher, "PendingRTASeconds", saveMetadata.GetField("RTASeconds")?.GetValue(metadata));
				SetStatic(patcher, "LoadedFromMenu", true);
				return true;
			}
			catch (Exception ex)
			{
				Log.Warn("兼容模式应用 QoL 元数据失败：" + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// A missing field is ignored. A null value is not written into a non-nullable value-type
		/// field, which leaves that field unchanged.
		/// </summary>
		private static void SetStatic(Type type, string name, object value)
		{
			FieldInfo field = type.GetField(name, AnyStatic);
			if (field == null)
			{
				return;
			}
			if (value == null && field.FieldType.IsValueType && Nullable.GetUnderlyingType(field.FieldType) == null)
			{
				return;
			}
			field.SetValue(null, value);
		}

		/// <summary>
		/// When persistedSeedFlag is given, it decides whether the save is seeded. Otherwise a
		/// non-blank input or a nonzero value counts as seeded; for example, input "" and value 0
		/// leads to SetSeed(""). A format version of 0 or below is replaced by the companion's
		/// current one. RestorePersistedSeed is preferred; otherwise, for a non-blank input, the
		/// value and version are set after SetSeed.
		/// </summary>
		private static void ApplySeed(Type saveMetadata, object metadata, JToken persistedSeedFlag)
		{
			Type seedManager = FindType("QoL_Unknown.SeedManager");
			if (seedManager == null)
			{
				return;
			}
			if (metadata == null)
			{
				seedManager.GetMethod("SetSeed", PublicStatic)?.Invoke(null, new object[] { "" });
				return;
			}
			object seedInput = saveMetadata.GetField("SeedInput")?.GetValue(metadata) ?? "";
			object seedValue = saveMetadata.GetField("SeedValue")?.GetValue(metadata) ?? 0;
			object formatVersion = saveMetadata.GetField("SeedFormatVersion")?.GetValue(metadata) ?? 0;
			if (Convert.ToInt32(formatVersion, CultureInfo.InvariantCulture) <= 0)
			{
				formatVersion = ReadStatic(seedManager, "SeedFormatVersion", 0);
			}
			bool isSeeded = persistedSeedFlag != null
				? persistedSeedFlag.Value<bool>()
				: !string.IsNullOrWhiteSpace(seedInput as string) || Convert.ToInt32(seedValue, CultureInfo.InvariantCulture) != 0;
			MethodInfo restorePersisted = seedManager.GetMethod("RestorePersistedSeed", PublicStatic);
			if (restorePersisted != null && isSeeded)
			{
				restorePersisted.Invoke(null, new object[] { seedValue, seedInput, formatVersion });
				return;
			}
			seedManager.GetMethod("SetSeed", PublicStatic)?.Invoke(null, new object[] { isSeeded ? seedInput : "" });
			if (isSeeded && !string.IsNullOrWhiteSpace(seedInput as string))
			{
				FieldInfo currentSeed = seedManager.GetField("CurrentSeed", PublicStatic);
				if (currentSeed != null)
				{
					currentSeed.SetValue(null, seedValue);
				}
				FieldInfo seedFormatVersion = seedManager.GetField("SeedFormatVersion", PublicStatic);
				if (seedFormatVersion != null)
				{
					seedFormatVersion.SetValue(null, formatVersion);
				}
			}
		}

		/// <summary>
		/// Errors are swallowed, since there is nothing to clear when the companion is absent or
		/// changed.
		/// </summary>
		private static void ClearQoLInDepthPending()
		{
			Type inDepthSave = FindType("QoL_Unknown.InDepthSave");
			try
			{
				inDepthSave?.GetMethod("ClearPending", PublicStatic)?.Invoke(null, null);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Each field is cleared in its own try, so one failure does not stop the others from being
		/// reset.
		/// </summary>
		private static void ClearQoLPendingState()
		{
			Type patcher = FindType("QoL_Unknown.SaveSystemPatcher");
			if (patcher == null)
			{
				return;
			}
			foreach (string name in new[] { "PendingLoadPosition", "PendingRadLineY", "PendingRadLineActive", "PendingRadLineRemainingSeconds", "PendingIGTSeconds", "PendingRTASeconds" })
			{
				try
				{
					patcher.GetField(name, AnyStatic)?.SetValue(null, null);
				}
				catch
				{
				}
			}
			try
			{
				patcher.GetField("LoadedFromMenu", AnyStatic)?.SetValue(null, false);
			}
			catch
			{
			}
		}

		private static void ApplyFallbackSeed(JObject metadata)
		{
			Type saveMetadataType = FindType("QoL_Unknown.SaveMetadata");
			if (saveMetadataType == null)
			{
				return;
			}
			try
			{
				// The record's IsSeeded token is passed as the persisted flag, so it outranks
				// ApplySeed's guess from input and value.
				ApplySeed(saveMetadataType, metadata == null ? null : metadata.ToObject(saveMetadataType), metadata?["IsSeeded"]);
			}
			catch (Exception ex)
			{
				Log.Warn("应用存档种子失败：" + ex.Message);
			}
		}

		/// <summary>
		/// Performs the same reset as the start of Restore, without reading any record.
		/// </summary>
		internal static void CancelPendingRestore()
		{
			PendingPlayerPosition = null;
			PositionRestorePending = false;
			_pendingBiomeDepth = null;
			_pendingTotalTraveled = null;
			_pendingFluid = null;
			IndependentSeedSystem.ResetForNextLoad();
			ClearQoLPendingState();
			ClearQoLInDepthPending();
		}

		/// <summary>
		/// Returns early without clearing when there is no world, so the values wait for a later
		/// call. Once a world exists, both values are cleared whether or not they were set.
		/// </summary>
		internal static void ApplyPendingWorldIdentity()
		{
			WorldGeneration world = WorldGeneration.world;
			if (world == null)
			{
				return;
			}
			if (_pendingBiomeDepth.HasValue)
			{
				world.biomeDepth = _pendingBiomeDepth.Value;
			}
			if (_pendingTotalTraveled.HasValue)
			{
				world.totalTraveled = _pendingTotalTraveled.Value;
			}
			_pendingBiomeDepth = null;
			_pendingTotalTraveled = null;
		}

		/// <summary>
		/// The camera moves to the same x and y at a fixed z of -10. Zeroing the rigidbody velocity
		/// stops the body from keeping its momentum from before the move.
		/// </summary>
		internal static void ApplyPendingPosition()
		{
			if (!PendingPlayerPosition.HasValue)
			{
				return;
			}
			bool applied = false;
			try
			{
				PlayerCamera camera = PlayerCamera.main;
				if (camera != null && camera.body != null)
				{
					Vector3 position = PendingPlayerPosition.Value;
					camera.body.transform.position = position;
					camera.transform.position = new Vector3(position.x, position.y, -10f);
					if (camera.body.rb != null)
					{
						camera.body.rb.velocity = Vector2.zero;
					}
					applied = true;
				}
			}
			catch (Exception ex)
			{
				Log.Warn("恢复玩家坐标失败：" + ex.Message);
			}
			if (applied)
			{
				PendingPlayerPosition = null;
				PositionRestorePending = false;
			}
		}

		/// <summary>
		/// Returns null for a missing type or method. An exception thrown by the invoked method
		/// propagates, and Capture catches it.
		/// </summary>
		private static object InvokeStatic(string typeName, string method, params object[] args)
		{
			Type type = FindType(typeName);
			if (type == null)
			{
				return null;
			}
			MethodInfo target = type.GetMethod(method, AnyStatic);
			return target == null ? null : target.Invoke(null, args);
		}

		/// <summary>
		/// A deep clone keeps the seed keys in the source, which IndependentSeedSystem.Restore
		/// still reads afterwards.
		/// </summary>
		internal static JObject CloneMetadataWithoutSeed(JObject source)
		{
			if (source == null)
			{
				return null;
			}
			JObject clone = (JObject)source.DeepClone();
			foreach (string key in new[] { "SeedProvider", "SeedInput", "SeedValue", "IsSeeded", "SeedFormatVersion" })
			{
				clone.Remove(key);
			}
			return clone;
		}

		/// <summary>
		/// The first loaded assembly that defines the name wins.
		/// </summary>
		private static Type FindType(string name)
		{
			if (Types.TryGetValue(name, out Type cached))
			{
				return cached;
			}
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type type = assembly.GetType(name, false);
				if (type != null)
				{
					Types[name] = type;
					return type;
				}
			}
			return null;
		}

		/// <summary>
		/// A missing field or a value that cannot be converted, including null for a value type,
		/// yields the fallback.
		/// </summary>
		private static T ReadStatic<T>(Type type, string name, T fallback)
		{
			try
			{
				FieldInfo field = type.GetField(name, AnyStatic);
				return field == null ? fallback : (T)Convert.ChangeType(field.GetValue(null), typeof(T), CultureInfo.InvariantCulture);
			}
			catch
			{
				return fallback;
			}
		}
	}

	[HarmonyPatch(typeof(WorldGeneration), "FinishWorldGeneration")]
	internal static class SaveStateWorldRestorePatch
	{
		/// <summary>
		/// Replaces the coroutine only when a position or fluid restore is pending. Otherwise world
		/// generation runs unchanged.
		/// </summary>
		private static void Postfix(ref IEnumerator __result)
		{
			if (SaveStateBridge.PositionRestorePending || SaveStateBridge.WorldStateRestorePending)
			{
				__result = ApplyAfterStableWorld(__result);
			}
		}

		/// <summary>
		/// Runs the original coroutine to the end, yielding each of its values, then waits two
		/// frames. It then applies the fluid grid first and the player position second.
		/// </summary>
		private static IEnumerator ApplyAfterStableWorld(IEnumerator inner)
		{
			if (inner != null)
			{
				while (inner.MoveNext())
				{
					yield return inner.Current;
				}
			}
			yield return null;
			yield return null;
			SaveStateBridge.ApplyPendingWorldState();
			SaveStateBridge.ApplyPendingPosition();
		}
	}
}
