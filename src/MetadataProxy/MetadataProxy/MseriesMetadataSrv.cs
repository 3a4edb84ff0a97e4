using System;
using System.Runtime.InteropServices;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// Exlusive = 3. The client has exclusive access. 
    /// ReadWrite = 1. The client has read/write access but other readers are allowed. 
    /// ReadOnly = 0. The client has read only access. Readers and/or other writers are allowed. 
    /// </summary>
    [Serializable, Guid("233F188F-108B-46a5-AF91-3EAEEE5803B0")]    
    public enum AssetAccess
    {
        /// <summary>
        /// Numbers are set explicitly because the enum is serializable, carries a Guid and travels
        /// as its integer. Renumbering would change the meaning of stored or remote values.
        /// </summary>
        AssetOpenReadOnly = 0,
        AssetOpenReadWrite = 1,
        AssetOpenMultiple = 2,
        AssetOpenExclusive = 3
    }

    /// <summary>
    /// This interface is IUnknown-only with no IDispatch, so late-bound script clients cannot call
    /// it. The bool properties cross COM as VARIANT_BOOL, where native callers see true as -1.
    /// </summary>
    [ComVisible(true)]
    [Guid("1D0A50BB-9C59-4609-865F-520402E5EB95")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataSrvAdmin
    {
        /// <summary>
        /// Gets a value indicating whether the server's database is online.
        /// </summary>
        bool IsOnline { get; }

        /// <summary>
        /// Gets a value indicating whether the server is the primary of its pair.
        /// </summary>
        bool IsPrimary { get; }
    }

    /// <summary>
    /// Members form an IUnknown-based vtable in declaration order, so clients bound to this Guid
    /// depend on the exact order and signatures. Reordering, inserting or removing a member breaks
    /// them. New calls go into a further interface with its own Guid, as IMetadataCache2 and
    /// IMetadataCache3 do.
    /// </summary>
    [ComVisible(true)]
    [Guid("48DF93A0-D5ED-41b5-A3B7-21E09FBFEE63")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataCache
    {
        void ClientUpdate(string notice);

        void CloseResults(UInt16 resultCode);

        void CloseAllResults(string clientId);
 
        /// <summary>
        /// Copy returns iterCount and index with the same types that GetChanges and GetChangesEx
        /// take by ref. Because those calls take them by ref, the server may change them, so a
        /// caller should pass back the values it last received rather than resetting them.
        /// </summary>
        void Copy(string volume, uint flags, out object snapshot, out uint iterCount, out int index);

        /// <summary>
        /// The UInt16 returned here and by the other Enumerate and Select calls is the same type as
        /// the resultCode that GetResultProperty, GetXmlResults and CloseResults accept.
        /// CloseAllResults works by client id instead.
        /// </summary>
        UInt16 EnumerateAssets(string clientId, string binPath, out Int32 count);

        UInt16 EnumerateBins(string clientId, string parentPath, out Int32 count);

        UInt16 EnumerateVolumes(string clientId, out Int32 count);

        /// <summary>
        /// The returned VARIANT carries no success flag of its own. The out valid flag is what to
        /// check before using it, here and in GetBinProperty and GetExtensionProperty.
        /// </summary>
        object GetAssetProperty(string assetPath, string propertyQuery, out bool valid);

        object GetBinProperty(string binPath, string propertyQuery, out bool valid);

        /// <summary>
        /// Gets the changes variant.
        /// </summary>
        /// <param name="iterCount">The iteration count (ref).</param>
        /// <param name="index">The index (ref).</param>
        /// <param name="maxCount">Max number of changes to return. </param>
        /// <param name="all">If false return this client's changes. If true return all changes.</param>
        /// <returns>Returns a variant SafeArray of BSTRs.</returns>
        object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all);

        object GetExtensionProperty(string volume, string extensionId,  string propertyQuery, out bool valid);

        string GetInstanceId(ref uint updateCount);

        int GetNumAssets(string binPath);

        object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count);

        object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count);

        UInt16 Select(string clientId, string volume, string query, out Int32 count);

        UInt16 SelectAssets(string clientId, string volume, string where, out Int32 count);

        UInt16 SelectBins(string clientId, string volume, string where, out Int32 count);

        UInt16 SelectExtension(string clientId, string volume, string where, out Int32 count);

        string CreatePath(string volume, string bin, string name);

        string GetAssetId(string assetPath);

        string GetAssetPath(string volume, string assetId);

        string GetBaseDir(string volume);
 
        string GetBinId(string binPath);

        string GetBinPath(string volume, string binId);

        void RemoveId(string id);

        void RenameId(string id, string newPath);

        /// <summary>
        /// Tries to get the asset id and bin id.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="assetId">The asset Id.</param>
        /// <param name="binId">The bin Id.</param>
        /// <returns>True if there is an asset and the requested ids.</returns>
        bool TryGetAssetId(string assetPath, out string assetId, out string binId);

        /// <summary>
        /// Tries to get bin id and parent id.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        /// <param name="binId">The bin identifier.</param>
        /// <param name="parentId">The parent identifier.</param>
        bool TryGetBinId(string binPath, out string binId, out string parentId);
    }

    /// <summary>
    /// This has a separate Guid and vtable, so clients bound to IMetadataCache are unaffected.
    /// Callers must query for it explicitly to use the xml conversion calls.
    /// </summary>
    [ComVisible(true)]
    [Guid("FF22CC46-6D8D-41cd-95D8-88BD5C76A568")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataCache2
    {
        /// <summary>
        /// Converts a v1 or v2 xml string to a v4 xml string based on the destVersion.
        /// </summary>
        /// <param name="srcXml">The source xml.</param>
        /// <param name="destVersion">The destination version.</param>
        /// <param name="destXml">The destination xml.</param>
        bool ToVersionXmlStr(string srcXml, int destVersion, out string destXml);

        /// <summary>
        /// Converts a v1 or v2 xml variant to a v4 xml variant based on the destVersion.
        /// </summary>
        /// <param name="srcXml">The source xml.</param>
        /// <param name="destVersion">The destination version.</param>
        /// <param name="destXml">The destination xml.</param>
        bool ToVersionXmlObj(object srcXml, int destVersion, out object destXml);
    }

    [ComVisible(true)]
    [Guid("719E239A-AE86-4f23-B27E-ADF1E0F4C206")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] 
    public interface IMetadataCache3
    {        
        /// <summary>
        /// Gets the changes.
        /// </summary>
        /// <param name="volume">The volume.</param>
        /// <param name="iterCount">The iteration cout (ref).</param>
        /// <param name="index">The index (ref).</param>
        /// <param name="maxCount">Maximum number of changes to retrieve.</param>
        /// <param name="all">if set to <c>true</c> [all].</param>
        /// <returns>If successful returns a variant array</returns>
        object GetChangesEx(string volume, ref uint iterCount, ref int index, int maxCount, bool all);
    }

    /// <summary>
    /// The three uint properties have the same type as the openFlags taken by OpenAsset and
    /// ModifyAsset. Like every interface here, this vtable is fixed by declaration order, so new
    /// members belong in IMetadataSrv2 or later.
    /// </summary>
    [ComVisible(true)]
    [Guid("4970C141-84FC-4904-AE7A-6AAB015D9C41")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataSrv
    {
        /// <summary>
        /// Gets the open exclusive.
        /// </summary>
        /// <value>The open exclusive.</value>
        uint OpenExclusive { get; }

        /// <summary>
        /// Gets the open read write.
        /// </summary>
        /// <value>The open read write.</value>
        uint OpenReadWrite { get; }

        /// <summary>
        /// Gets the open read only.
        /// </summary>
        /// <value>The open read only.</value>
        uint OpenReadOnly { get; }

        void AddNotice(object noticeObj);

        /// <summary>
        /// Asset exists.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        bool AssetExists(string clientId, string assetPath);

        /// <summary>
        /// Bin exists.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        bool BinExists(string clientId, string binPath);

        /// <summary>
        /// Create an asset.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="xml">The xml.</param>
        void CreateAsset(string clientId, string assetPath, string xml);

        /// <summary>
        /// Creates a bin.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        void CreateBin(string clientId, string binPath);

        /// <summary>
        /// Closes the asset path.
        /// </summary>
        /// <param name="assetId">The assetId in UUID format (xxxx-xxxx-xxxx-xxxx).</param>
        void CloseAsset(string clientId, string assetId);

        /// <summary>
        /// Delete the asset at the specified path location.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        void DeleteAsset(string clientId, string assetPath);

        /// <summary>
        /// Deletes the bin at the specified path location.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        void DeleteBin(string clientId, string binPath);

        /// <summary>
        /// Deletes the attachment.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="extensionId">The extension identifier.</param>
        void DeleteAttachment(string clientId, string assetId, string extensionId);

        /// <summary>
        /// Deletes the files.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="fileList">The file list.</param>
        void DeleteFiles(string clientId, string assetId, object fileList);
 
        /// <summary>
        /// Gets changes to the database as a safearray of variants
        /// </summary>
        /// <param name="iterCount">The iteration count (ref).</param>
        /// <param name="index">The index (ref).</param>
        object GetServerChanges(ref uint iterCount, ref int index);

        object GetVolumes();

        /// <summary>
        /// Tries to open an asset (from a modify).
        /// Clients must always call CloseAsset when their reference count goes to zero.
        /// This will optionally log notice com objects in a transactional db table.
        /// </summary>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="assetPath">The asset path with no volume.</param>
        /// <param name="openFlags">The open flags.</param>
        /// <param name="xml">Xml string.</param>
        /// <param name="noticeList">List of com notice objects.</param>
        void ModifyAsset(string clientId, string assetId,  string assetPath, uint openFlags, string xml, object noticeList);

        /// <summary>
        /// Moves the asset.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="newBinId">The new bin identifier.</param>
        /// <param name="newAssetPath">The new asset path.</param>
        void MoveAsset(string clientId, string assetId, string newBinId, string newAssetPath);

        /// <summary>
        /// Moves the bin.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        /// <param name="newPath">The new path.</param>
        void MoveBin(string clientId, string binPath, string newPath);

        /// <summary>
        /// Opens the asset from a payload add/remove associate.
        /// </summary>
        /// <param name="assetPath">The full volume path to the asset.</param>
        /// <param name="openFlags">The open flags.</param>
        /// <param name="readWrite">if set to <c>true</c> readWrite is allowed.</param>
        /// <returns>The asset's UUID</returns>
        string OpenAsset(string clientId, string assetPath, uint openFlags, out bool readWrite);

        /// <summary>
        /// Reads the attachment.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="extensionId">The extension identifier.</param>
        /// <param name="valid">if set to <c>true</c> [valid].</param>
        object ReadAttachment(string clientId, string assetId, string extensionId, out bool valid);

        /// <summary>
        /// Reads the thumbnail.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="valid">if set to <c>true</c> [valid].</param>
        object ReadThumbnail(string clientId, string assetId, string assetPath, out bool valid);

        /// <summary>
        /// Registers the client.
        /// </summary>
        /// <param name="machine">The machine.</param>
        /// <param name="name">The name.</param>
        /// <param name="password">The password.</param>
        /// <param name="clientId">The client identifier.</param>
        void RegisterClient(string machine, string name, string password, string clientId);

        /// <summary>
        /// Renames the asset leaf node.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="newName">The new name.</param>
        void RenameAsset(string clientId, string assetId, string newName);

        /// <summary>
        /// Renames the bin leaf node.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        /// <param name="newName">The new name.</param>
        void RenameBin(string clientId, string binPath, string newName);

        /// <summary>
        /// Revokes the client id.
        /// </summary>
        /// <param name="clientId">The client identifier.</param>
        void RevokeClient(string clientId);

        /// <summary>
        /// Writes the attachment.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="extensionId">The extension identifier.</param>
        /// <param name="data">The data.</param>
        void WriteAttachment(string clientId, string assetId, string extensionId, object data);

        /// <summary>
        /// Writes the thumbnail.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="image">The image.</param>
        void WriteThumbnail(string clientId, string assetId, object image);
    }

    /// <summary>
    /// COM interop does not flatten .NET interface inheritance. The vtable exported for this
    /// interface holds only the members declared here, after IUnknown. A native caller holding
    /// IMetadataSrv2 must query for IMetadataSrv to reach OpenAsset, CloseAsset and the rest of the
    /// base members.
    /// </summary>
    [ComVisible(true)]
    [Guid("54882313-9FD0-446c-B211-628B14A28864")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataSrv2 : IMetadataSrv
    {
        /// <summary>
        /// Gets the access rules.
        /// </summary>
        /// <param name="clientId">The client identifier</param>
        /// <param name="path">The path.</param>
        /// <returns>Rules xml</returns>
        string GetAccessRules(string clientId, string path);

        /// <summary>
        /// Registers the client ex.
        /// </summary>
        /// <param name="machine">The machine.</param>
        /// <param name="name">The name.</param>
        /// <param name="password">The password.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="encrypted">If true (0x1) continue using encrypted password messages.</param>
        /// <param name="clientId">The client identifier.</param>
        void RegisterClientEx(string machine, string name, string password, string domain, bool encrypted, string clientId);

        /// <summary>
        /// Sets the access rules.
        /// </summary>
        /// <param name="clientId">The client identifier</param>
        /// <param name="path">The path.</param>
        /// <param name="rulesXml">rules xml.</param>
        void SetAccessRules(string clientId, string path, string rulesXml);

        /// <summary>
        /// Verifies the permission.
        /// </summary>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="path">The path.</param>
        /// <param name="permission">The permission.</param>
        bool VerifyPermission(string clientId, string path, Permissions permission);
    }

    /// <summary>
    /// As with IMetadataSrv2, only GetAssetState is in this interface's COM vtable. Base members
    /// are reached through their own interfaces.
    /// </summary>
    [ComVisible(true)]
    [Guid("FC4AC289-4B14-4a62-A3A5-C85C7E9845B4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataSrv3 : IMetadataSrv2
    {
        /// <summary>
        /// Gets the state of the asset for the specified client.
        /// </summary>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="assetPath">The asset path.</param>
        /// <returns>A string built from the following: "N" object does not exist, "U" Unknown client, "L" locked, "O" open. 
        ///             If object exists and UserId and open then returns "D" discarded, "G" Ghosted, "R" readOnly, "W" readWrite.
        /// </returns>
        string GetAssetState(string clientId, string assetId, string assetPath, uint flags);
    }

    /// <summary>
    /// This mirrors IMetadataSrv, but calls that name an asset by id also take a volume, because
    /// the asset ids here are documented as carrying no volume. Calls taking a full asset or bin
    /// path, such as AssetExists or MoveBin, take no separate volume.
    /// </summary>
    [ComVisible(true)]
    [Guid("C76FB265-2F44-40a8-B05D-DB4A7CDB3492")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataSrvProxy
    {
        /// <summary>
        /// Gets the open exclusive.
        /// </summary>
        /// <value>The open exclusive.</value>
        uint OpenExclusive { get; }

        /// <summary>
        /// Gets the open read write.
        /// </summary>
        /// <value>The open read write.</value>
        uint OpenReadWrite { get; }

        /// <summary>
        /// Gets the open read only.
        /// </summary>
        /// <value>The open read only.</value>
        uint OpenReadOnly { get; }

        /// <summary>
        /// Adds the notice.
        /// </summary>
        /// <param name="noticeObj">The notice object.</param>
        void AddNotice(string volume, object noticeObj);

        /// <summary>
        /// Asset exists.
        /// </summary>
        /// <param name="assetPath">The full path to the asset.</param>
        bool AssetExists(string clientId, string assetPath);

        /// <summary>
        /// Bin exists.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        bool BinExists(string clientId, string binPath);

        /// <summary>
        /// Closes the asset path.
        /// </summary>
        /// <param name="assetId">The asset UUID.</param>
        void CloseAsset(string clientId, string volume, string assetId);

        /// <summary>
        /// Connects to the specified Metadata client.
        /// </summary>
        /// <param name="createCache">if set to true creates the client side cache.</param>
        void Connect(bool createCache);

        /// <summary>
        /// Create an asset.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="xml">The xml.</param>
        void CreateAsset(string clientId, string assetPath, string xml);

        /// <summary>
        /// Creates a bin.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        void CreateBin(string clientId, string binPath);

        /// <summary>
        /// Delete the asset at the specified path location.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        void DeleteAsset(string clientId, string assetPath);

        /// <summary>
        /// Deletes the bin at the specified path location.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        void DeleteBin(string clientId, string binPath);

        /// <summary>
        /// Deletes the specified asset's thumbnail and media files.
        /// </summary>
        /// <param name="assetId">The asset UUID (no volume)</param>
        /// <param name="fileList">The list of files to delete.</param>
        void DeleteFiles(string clientId, string volume, string assetId, object fileList);

        /// <summary>
        /// Deletes the specified asset's attachment .
        /// </summary>
        /// <param name="assetId">The asset UUID (no volume)</param>
        /// <param name="attachmentId">The attachment ID of the attachment to remove</param>
        void DeleteAttachment(string clientId, string volume, string assetId, string attachmentId);

        /// <summary>
        /// Disconnects the from metadata server client.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Gets the volumes.
        /// </summary>
        object GetVolumes();

        /// <summary>
        /// Determines whether the server is connected for the specified volumes.
        /// </summary>
        /// <param name="volume">The volume or null to query all volumes.</param>
        bool IsServerConnected(string volume);

        /// <summary>
        /// Opens the asset from modify.
        /// </summary>
        /// <param name="assetPath">The asset path.</param>
        /// <param name="openFlags">The open flags.</param>
        /// <param name="xml">Xml string.</param>
        /// <param name="noticeList">List of com notice objects.</param>
        void ModifyAsset(string clientId, string volume, string assetId, string assetPath, uint openFlags, string xml, object noticeList);

        /// <summary>
        /// Moves the asset.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="newBinId">The new bin identifier.</param>
        /// <param name="newAssetPath">The new asset path.</param>
        void MoveAsset(string clientId, string volume, string assetId, string newBinId, string newAssetPath);

        /// <summary>
        /// Moves the bin.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        /// <param name="newPath">The new path.</param>
        void MoveBin(string clientId, string binPath, string newPath);

        /// <summary>
        /// Opens the asset from a payload add/remove associate.
        /// </summary>
        /// <param name="assetPath">The full volume path to the asset.</param>
        /// <param name="openFlags">The open flags.</param>
        /// <param name="readWrite">if set to <c>true</c> readWrite is allowed.</param>
        /// <returns>The asset's UUID</returns>
        string OpenAsset(string clientId, string assetPath, uint openFlags, out bool readWrite);

        /// <summary>
        /// Reads the asset attachment.
        /// </summary>
        /// <param name="assetId">The asset UUID (no volume)</param>
        /// <param name="attachmentId">The attachmentId.</param>
        /// <param name="valid">true if valid.</param>
        /// <returns>Byte array of attachment. </returns>
        object ReadAttachment(string clientId, string volume, string assetId, string attachmentId, out bool valid);

        /// <summary>
        /// Reads the thumbnail.
        /// </summary>
        /// <param name="assetId">The asset UUID. (no volume)</param>
        /// <param name="assetPath">The full volume path to the asset.</param>
        /// <param name="valid">if set to <c>true</c> [valid].</param>
        /// <returns>Byte Array</returns>
        object ReadThumbnail(string clientId, string volume, string assetId, string assetPath, out bool valid);

        /// <summary>
        /// Registers this client with the Metadata server.
        /// </summary>
        /// <param name="machine">The machine.</param>
        /// <param name="name">The name.</param>
        /// <param name="password">The password.</param>
        /// <returns>A string containing the client ID</returns>
        string RegisterClient(string machine, string name, string password);

        /// <summary>
        /// Renames the asset leaf node.
        /// </summary>
        /// <param name="assetId">The asset identifier.</param>
        /// <param name="newName">The new name.</param>
        void RenameAsset(string clientId, string volume, string assetId, string newName);

        /// <summary>
        /// Renames the bin leaf node.
        /// </summary>
        /// <param name="binPath">The bin path.</param>
        /// <param name="newName">The new name.</param>
        void RenameBin(string clientId, string binPath, string newName);

        /// <summary>
        /// Revokes the client id.
        /// </summary>
        /// <param name="clientId">The client identifier.</param>
        void RevokeClient(string clientId);

        /// <summary>
        /// Writes the asset attachment.
        /// </summary>
        /// <param name="assetId">The asset UUID (no volume).</param>
        /// <param name="attachmentId">The attachmentId.</param>
        /// <param name="data">Byte array of attachment.</param>
        void WriteAttachment(string clientId, string volume, string assetId, string attachmentId, object data);

        /// <summary>
        /// Writes the asset thumbnail.
        /// </summary>
        /// <param name="assetId">The asset UUID. (No volume)</param>
        /// <param name="image">The Byte array of the image in JPEG format.</param>
        void WriteThumbnail(string clientId, string volume, string assetId, object image);
    }

    /// <summary>
    /// This derives from IMetadataSrvProxy in .NET only. Over COM its vtable holds just the six
    /// members declared below, so callers query for IMetadataSrvProxy to reach Connect, OpenAsset
    /// and the others.
    /// </summary>
    [ComVisible(true)]
    [Guid("F2EFA4AF-02CF-4dbd-AFCE-0C420976109F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataSrvProxy2 : IMetadataSrvProxy
    {
        /// <summary>
        /// volumes crosses COM as a VARIANT, the same kind of argument DisconnectEx takes. Two
        /// server names are accepted alongside it.
        /// </summary>
        void ConnectEx(string serverName1, string serverName2, object volumes, bool createCache);

        string GetAccessRules(string clientId, string path);

        /// <summary>
        /// Unlike IMetadataSrv2.RegisterClientEx, which takes the client id as an argument, this
        /// returns it. ReregisterClient takes an existing id instead.
        /// </summary>
        string RegisterClientEx(string machine, string name, string password, string domain, bool encrypted);

        void ReregisterClient(string clientId, string machine, string name, string password, string domain, bool encrypted);

        void SetAccessRules(string clientId, string path, string rulesXml);

        bool VerifyPermission(string clientId, string path, Permissions permission);
    }

    /// <summary>
    /// Only GetAssetState is in this interface's COM vtable. Its signature matches
    /// IMetadataSrv3.GetAssetState.
    /// </summary>
    [ComVisible(true)]
    [Guid("02C524A2-B368-4133-ACBD-AFE27144CEBE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataSrvProxy3 : IMetadataSrvProxy2
    {
        string GetAssetState(string clientId, string assetId, string assetPath, uint flags);
    }

    /// <summary>
    /// Extend IMetadataSrvProxy3 to add DisconnectEx method
    /// </summary>
    [ComVisible(true)]
    [Guid("917D7DAB-5835-4828-B7C2-E39033E8584C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMetadataSrvProxy4 : IMetadataSrvProxy3
    {
        /// <summary>
        /// This is the sole vtable entry of IMetadataSrvProxy4. Callers bound to an earlier proxy
        /// interface cannot see it and have only Disconnect.
        /// </summary>
        void DisconnectEx(object volumes);
    }

    /// <summary>
    /// Values are sequential, not bit flags, so they cannot be combined, and VerifyPermission
    /// checks one permission per call. They cross COM as their integer value, so renumbering
    /// changes what existing callers ask for.
    /// </summary>
    public enum Permissions
    {
        ChangePermissions = 0,
        Explore = 1,
        Read = 2,
        Write = 3,
        Delete = 4
    }

    public enum WaitResult
    {
        WaitOK = 0,
        /// <summary>
        /// This is an alias with the same value as WaitOK, not a separate result. Both names
        /// compare equal, and a switch cannot list both as case labels. ToString or Enum.GetName on
        /// 0 may yield either name.
        /// </summary>
        WaitSucceeded = WaitOK,
        WaitTimeout = 1,
        WaitFailover = 2
    }

}
