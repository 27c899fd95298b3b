/*
 * Save manager kept on the game manager's object. The first manager to wake is kept as the
 * instance; rules ask it for autosaves, and IsLoadInProgress is set while a load restores the
 * scene, so restored objects skip their own start-up state.
 * Save writes one file under Application.persistentDataPath: the JSON of the saveable objects of
 * the active scene and of the registered avatars, AES-encrypted with a random IV and signed with
 * HMAC-SHA256 in a TORLERIA_EncryptedSaveEnvelope. Both keys are drawn at random on the first save
 * and kept in a key file beside it. Load refuses a file whose signature does not match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TORLERIA
{
    /// <summary>
    /// Saving and loading go through the kept instance and static state, so scene objects and
    /// avatars are captured from the active scene and the avatar registry, and restored into them
    /// after a load.
    /// </summary>
    public class TORLERIA_SaveManager : MonoBehaviour
    {
        private const string SaveFileName = "TORLERIA_Save.json";
        private const string KeyFileName = "TORLERIA_Save.key";
        // 32 bytes of AES key followed by 32 bytes of HMAC key.
        private const int KeySize = 32;

        /// <summary>
        /// Set by the first manager to run Awake and never reassigned by a later one; autosave
        /// requests and scene-load handling act only through this reference.
        /// </summary>
        public static TORLERIA_SaveManager instance;

        /// <summary>
        /// True from the moment Load accepts a readable file until FinishLoad has restored
        /// everything, so objects and rules can tell a restore apart from normal play.
        /// </summary>
        public static bool IsLoadInProgress { get; private set; }

        // Read by Load and kept until the saved scene is loaded and its objects have started.
        private static TORLERIA_SaveFileData pendingLoad;

        private void Awake()
        {
            // A second manager does not replace the one already kept.
            if (instance == null)
            {
                instance = this;
            }
        }

        private void OnEnable()
        {
            // Every enabled manager subscribes, but HandleSceneLoaded acts only on the kept
            // instance, so a second manager never starts a second restore.
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
        }

        public static void RequestAutosaveInScene()
        {
            // Autosaves are dropped while a load is running, so a request raised by a restored
            // object cannot overwrite the save file with a half-restored scene.
            if (instance != null && !IsLoadInProgress)
            {
                instance.Save();
            }
        }

        public void Save()
        {
            Scene activeScene = SceneManager.GetActiveScene();
            // The "o" format writes the UTC time as a round-trip ISO 8601 string.
            TORLERIA_SaveFileData data = new TORLERIA_SaveFileData
            {
                savedAtUtc = DateTime.UtcNow.ToString("o"),
                scenePath = activeScene.path
            };

            // Inactive objects are included so that disabled state is saved too, and the scene
            // check leaves out saveables living in any other loaded scene.
            foreach (TORLERIA_SaveableObject saveable in FindObjectsByType<TORLERIA_SaveableObject>(FindObjectsInactive.Include))
            {
                if (saveable.gameObject.scene == activeScene)
                {
                    data.objects.Add(saveable.CaptureData());
                }
            }

            IReadOnlyList<TORLERIA_AvatarManager> avatars = TORLERIA_AvatarRegistry.Avatars;
            for (int i = 0; i < avatars.Count; i++)
            {
                if (avatars[i] != null)
                {
                    // The registry index, not a count of saved entries, is passed, so a null slot
                    // before an avatar shifts nothing: CountRoleOccurrence also skips nulls.
                    data.avatars.Add(CaptureAvatar(avatars[i], i));
                }
            }

            // The first save creates the key file; later saves reuse it, so every save written
            // with that key can be read back.
            byte[] key = ReadKey(true);
            TORLERIA_EncryptedSaveEnvelope envelope = new TORLERIA_EncryptedSaveEnvelope();
            using (Aes aes = Aes.Create())
            {
                // The first half of the 64-byte key is the AES key; the second half is kept for
                // the HMAC in Sign.
                aes.Key = Slice(key, 0);
                // A fresh random IV on every save means the same data gives a different ciphertext
                // each time; the IV is stored in the envelope because decryption needs it.
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(JsonUtility.ToJson(data));
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    envelope.encryptedData = Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
                }
                envelope.initializationVector = Convert.ToBase64String(aes.IV);
            }
            // The signature is computed only after the IV and ciphertext strings are in the
            // envelope, since Sign hashes exactly those strings.
            envelope.signature = Convert.ToBase64String(Sign(key, envelope));
            // The previous save, if any, is overwritten; only one save slot exists.
            File.WriteAllText(Path.Combine(Application.persistentDataPath, SaveFileName), JsonUtility.ToJson(envelope));
        }

        public void Load()
        {
            // A second Load during a restore is ignored rather than queued.
            if (IsLoadInProgress)
            {
                return;
            }

            // A missing, unsigned or unreadable file returns null before any state is touched, so
            // a failed load leaves the game as it was.
            TORLERIA_SaveFileData data = ReadSaveFile();
            if (data == null)
            {
                return;
            }

            // The flag and the pending data are set before any scene switch, so objects waking in
            // the new scene already see a load in progress.
            IsLoadInProgress = true;
            pendingLoad = data;
            if (TORLERIA_GameManager.instance != null)
            {
                TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.Loading);
            }

            // Another scene is loaded first; HandleSceneLoaded restores once it is there.
            if (!string.IsNullOrEmpty(data.scenePath) && data.scenePath != SceneManager.GetActiveScene().path)
            {
                SceneManager.LoadScene(data.scenePath);
                return;
            }

            // When the saved scene is already active, no reload happens and the existing objects
            // are restored in place within this call.
            FinishLoad();
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (instance == this && pendingLoad != null)
            {
                // The restore is deferred by one frame so the new scene's objects have run Start
                // first and the saved values are not overwritten by their start-up code.
                StartCoroutine(FinishLoadOnceStarted());
            }
        }

        private IEnumerator FinishLoadOnceStarted()
        {
            // The loaded objects run Start during the next frame, while IsLoadInProgress keeps
            // them from starting their own state.
            yield return null;
            FinishLoad();
        }

        private static void FinishLoad()
        {
            TORLERIA_SaveFileData data = pendingLoad;
            // The pending data is taken and cleared at once, so a further sceneLoaded event cannot
            // start a second restore of the same data.
            pendingLoad = null;
            Scene activeScene = SceneManager.GetActiveScene();

            // Every object is restored before any patrol link, which may point at another object.
            Dictionary<string, TORLERIA_SaveableObject> saveablesById = new Dictionary<string, TORLERIA_SaveableObject>();
            foreach (TORLERIA_SaveableObject saveable in FindObjectsByType<TORLERIA_SaveableObject>(FindObjectsInactive.Include))
            {
                // Objects with no id can never be restored, and when two objects share an id only
                // the first one found receives the saved data.
                if (saveable.gameObject.scene == activeScene && !string.IsNullOrEmpty(saveable.PersistentId) && !saveablesById.ContainsKey(saveable.PersistentId))
                {
                    saveablesById.Add(saveable.PersistentId, saveable);
                }
            }

            // Saved entries whose id matches no object in the scene are skipped silently.
            foreach (TORLERIA_SaveableObjectData saved in data.objects)
            {
                if (saved != null && saved.persistentId != null && saveablesById.TryGetValue(saved.persistentId, out TORLERIA_SaveableObject saveable))
                {
                    saveable.RestoreData(saved);
                }
            }

            foreach (TORLERIA_SaveableObjectData saved in data.objects)
            {
                if (saved != null && saved.persistentId != null && saveablesById.TryGetValue(saved.persistentId, out TORLERIA_SaveableObject saveable))
                {
                    // This second pass runs only after the first pass has restored every object,
                    // so a patrol link always resolves against its target's restored state.
                    saveable.RestorePatrolData(saved, saveablesById);
                }
            }

            foreach (TORLERIA_AvatarSaveData saved in data.avatars)
            {
                TORLERIA_AvatarManager avatar = saved != null ? FindAvatar(saved) : null;
                if (avatar != null)
                {
                    RestoreAvatar(avatar, saved);
                }
            }

            // Silent restores raise no change events, so the HUDs are redrawn here.
            foreach (TORLERIA_ResourcesDisplayManager display in FindObjectsByType<TORLERIA_ResourcesDisplayManager>(FindObjectsInactive.Exclude))
            {
                display.RefreshAll();
            }

            foreach (TORLERIA_TimersDisplayManager display in FindObjectsByType<TORLERIA_TimersDisplayManager>(FindObjectsInactive.Exclude))
            {
                display.RefreshAll();
            }

            // The flag is cleared only after objects, avatars and displays are all restored, and
            // only then does the game state return to Gameplay.
            IsLoadInProgress = false;
            if (TORLERIA_GameManager.instance != null)
            {
                TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.Gameplay);
            }
        }

        private static TORLERIA_AvatarSaveData CaptureAvatar(TORLERIA_AvatarManager avatar, int index)
        {
            string roleId = GetRoleId(avatar);
            // Example: a registry of [A role "x", B role "y", C role "x"] saves C with
            // roleOccurrence 1, because one "x" avatar comes before it; FindAvatar uses the same
            // count to pick C again.
            TORLERIA_AvatarSaveData saved = new TORLERIA_AvatarSaveData
            {
                roleId = roleId,
                roleOccurrence = CountRoleOccurrence(roleId, index),
                fallbackName = avatar.name,
                position = avatar.transform.position,
                rotation = avatar.transform.rotation,
                stateId = avatar.CurrentPlayerState != null ? avatar.CurrentPlayerState.stateId : string.Empty,
                stateName = avatar.CurrentPlayerStateName,
                resourceContainers = TORLERIA_SaveSnapshotUtility.CaptureResources(avatar.transform)
            };

            TORLERIA_RespawnAnchor respawnAnchor = avatar.GetComponent<TORLERIA_RespawnAnchor>();
            // TryGetRespawnTransform writes straight into the saved fields; hasRespawnAnchor is
            // false when there is no anchor or it reports no transform.
            saved.hasRespawnAnchor = respawnAnchor != null && respawnAnchor.TryGetRespawnTransform(out saved.respawnPosition, out saved.respawnRotation);
            return saved;
        }

        private static void RestoreAvatar(TORLERIA_AvatarManager avatar, TORLERIA_AvatarSaveData saved)
        {
            // An enabled CharacterController would override the move, as in TORLERIA_RespawnAnchor.
            CharacterController characterController = avatar.GetComponent<CharacterController>();
            // Only a controller that was enabled is switched off and on again, so a controller
            // that was already disabled stays disabled.
            bool shouldDisableController = characterController != null && characterController.enabled;
            if (shouldDisableController)
            {
                characterController.enabled = false;
            }

            avatar.transform.SetPositionAndRotation(saved.position, saved.rotation);

            if (shouldDisableController)
            {
                characterController.enabled = true;
            }

            // Physics is reset after the move, so motion from before the load does not carry on
            // from the restored position.
            TORLERIA_SaveSnapshotUtility.ResetPhysics(avatar.transform);
            avatar.RestorePlayerStateSilently(saved.stateId, saved.stateName);

            if (saved.hasRespawnAnchor)
            {
                TORLERIA_RespawnAnchor respawnAnchor = avatar.GetComponent<TORLERIA_RespawnAnchor>();
                if (respawnAnchor == null)
                {
                    // A saved respawn point is kept even on an avatar that currently lacks an
                    // anchor, by adding one.
                    respawnAnchor = avatar.gameObject.AddComponent<TORLERIA_RespawnAnchor>();
                }

                respawnAnchor.SetRespawnTransform(saved.respawnPosition, saved.respawnRotation);
            }

            // Resources are restored last, after the avatar's position, physics and state are
            // already in place.
            TORLERIA_SaveSnapshotUtility.RestoreResources(avatar.transform, saved.resourceContainers);
        }

        /// <summary>
        /// An avatar with a role is matched by role id and occurrence among the registered avatars;
        /// one without a role is matched by name.
        /// </summary>
        private static TORLERIA_AvatarManager FindAvatar(TORLERIA_AvatarSaveData saved)
        {
            IReadOnlyList<TORLERIA_AvatarManager> avatars = TORLERIA_AvatarRegistry.Avatars;
            for (int i = 0; i < avatars.Count; i++)
            {
                TORLERIA_AvatarManager avatar = avatars[i];
                if (avatar == null)
                {
                    continue;
                }

                string roleId = GetRoleId(avatar);
                // The first registered avatar that matches wins; two role-less avatars with the
                // same name both match the first of them.
                bool matches = !string.IsNullOrEmpty(saved.roleId)
                    ? roleId == saved.roleId && CountRoleOccurrence(roleId, i) == saved.roleOccurrence
                    : string.IsNullOrEmpty(roleId) && avatar.name == saved.fallbackName;
                if (matches)
                {
                    return avatar;
                }
            }

            return null;
        }

        private static string GetRoleId(TORLERIA_AvatarManager avatar)
        {
            // Avatars without a role all share the empty id, so they are counted together by
            // CountRoleOccurrence and matched by name in FindAvatar.
            return avatar.AvatarRole != null ? avatar.AvatarRole.RoleId : string.Empty;
        }

        private static int CountRoleOccurrence(string roleId, int index)
        {
            // Counts non-null avatars with the same role id that sit before index in the registry,
            // so the first avatar of a role gets 0.
            int occurrence = 0;
            for (int i = 0; i < index; i++)
            {
                if (TORLERIA_AvatarRegistry.Avatars[i] != null && GetRoleId(TORLERIA_AvatarRegistry.Avatars[i]) == roleId)
                {
                    occurrence++;
                }
            }

            return occurrence;
        }

        private static TORLERIA_SaveFileData ReadSaveFile()
        {
            string path = Path.Combine(Application.persistentDataPath, SaveFileName);
            byte[] key = ReadKey(false);
            // With no key file the save counts as absent even if the save file exists, because
            // without the key it can neither be verified nor decrypted.
            if (key == null || !File.Exists(path))
            {
                Debug.LogWarning("TORLERIA_SaveManager : aucune sauvegarde à charger.");
                return null;
            }

            try
            {
                TORLERIA_EncryptedSaveEnvelope envelope = JsonUtility.FromJson<TORLERIA_EncryptedSaveEnvelope>(File.ReadAllText(path));
                // The signature is checked before anything is decrypted; a missing signature
                // becomes an empty array, which never equals a 32-byte hash, and FixedTimeEquals
                // also returns false when the lengths differ.
                if (envelope == null || !CryptographicOperations.FixedTimeEquals(Sign(key, envelope), Convert.FromBase64String(envelope.signature ?? string.Empty)))
                {
                    Debug.LogError("TORLERIA_SaveManager : la signature de la sauvegarde ne correspond pas, chargement refusé.");
                    return null;
                }

                using (Aes aes = Aes.Create())
                {
                    aes.Key = Slice(key, 0);
                    aes.IV = Convert.FromBase64String(envelope.initializationVector);
                    byte[] cipher = Convert.FromBase64String(envelope.encryptedData);
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // Decryption with a wrong key or damaged data usually fails its padding
                        // check and throws CryptographicException, which the filter below turns
                        // into a refused load.
                        return JsonUtility.FromJson<TORLERIA_SaveFileData>(Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length)));
                    }
                }
            }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException || exception is CryptographicException)
            {
                Debug.LogError("TORLERIA_SaveManager : sauvegarde illisible, chargement refusé. " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// The version, IV and data are signed together, so none of them can be changed alone.
        /// </summary>
        private static byte[] Sign(byte[] key, TORLERIA_EncryptedSaveEnvelope envelope)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Slice(key, KeySize)))
            {
                // The fields are joined with ":", a character that never occurs in Base64, so text
                // cannot be moved between fields without changing the hashed string.
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(envelope.version + ":" + envelope.initializationVector + ":" + envelope.encryptedData));
            }
        }

        private static byte[] ReadKey(bool create)
        {
            string path = Path.Combine(Application.persistentDataPath, KeyFileName);
            if (File.Exists(path))
            {
                // An existing key file is always used as it is, whatever the value of create.
                return Convert.FromBase64String(File.ReadAllText(path));
            }

            if (!create)
            {
                return null;
            }

            // KeySize * 2 gives 64 random bytes: an AES key and an HMAC key of 32 bytes each.
            byte[] key = new byte[KeySize * 2];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }

            // If this file is deleted, the existing save is treated as absent by Load, and the
            // next Save creates a new key and overwrites it.
            File.WriteAllText(path, Convert.ToBase64String(key));
            return key;
        }

        private static byte[] Slice(byte[] key, int offset)
        {
            // Offset 0 gives the AES key and offset KeySize gives the HMAC key; each part is a new
            // 32-byte array.
            byte[] part = new byte[KeySize];
            Array.Copy(key, offset, part, 0, KeySize);
            return part;
        }

        /// <summary>
        /// Static state survives play sessions when domain reload is disabled, so a load cut short
        /// does not hold the next run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetLoadState()
        {
            // Clearing both values here lets a new play session load and autosave even if a load
            // was cut off before FinishLoad ran.
            IsLoadInProgress = false;
            pendingLoad = null;
        }
    }
}
