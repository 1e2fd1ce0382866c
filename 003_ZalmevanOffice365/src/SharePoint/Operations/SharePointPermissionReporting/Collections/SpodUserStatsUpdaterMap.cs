/*
 * Configures a SpodStatCruncher from DriveItem to SpodUserStats entirely in its constructor. Each
 * call on the inherited type member pairs a DriveItem condition with a SpodUserStats property.
 * Some calls also pass a DriveItem value, size, or a set, hashUsers.
 */
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.DataCollectionManager.SpodStatCruncher;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

public class SpodUserStatsUpdaterMap : SpodStatCruncher<DriveItem, SpodUserStats>
{
	public SpodUserStatsUpdaterMap()
	{
		type.boolType(x => x.isNewFile && x.isFile, 
			y => y.fileUploadCount);
		type.boolType(x => x.isNewFile && x.isFolder, 
			y => y.folderUploadCount);
		// Uses the same condition as fileUploadCount but passes size. The upload counter and the
		// storage total are thereby both tied to new files.
		type.boolType(x => x.isNewFile && x.isFile, 
			y => y.storage,
			z => z.size);
		type.boolType(x => x.isFile,
			y => y.liveFileCount);
		type.boolType(x => x.isFolder,
			y => y.liveFolderCount);
		type.boolType(x => x.isFile,
			y => y.liveStorage,
			z => z.size);
		// Unlike the calls above, these rules pass the item's hashUsers set rather than a scalar
		// value.
		type.ConditionalChangeInEnumerables(x => x.isFile,
			y => y.filesWithAccess,
			z => z.hashUsers);
		type.ConditionalChangeInEnumerables(x => x.isFolder,
			y => y.folderWithAccess,
			z => z.hashUsers);
	}
}
