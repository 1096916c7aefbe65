/*
 * Bundles a dragged session with its catalog epoch and issuing client.
 */
using TalveLia.Core;

namespace TalveLia.Desktop;

public sealed record SessionDragPayload(SessionInfo Session, long Epoch, ApiClient Client);
