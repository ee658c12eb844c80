/*
 * Registers the three round-end surfaces. Each renderer keeps its own attachment list and opens a
 * round-end attachment bound to one panel, so all three feed the shared page.
 */
using System.Collections.Generic;using UnityEngine;using ZENRIRIXCompany.Experience.UITheme;
namespace SYVADEX.Themes.Immersive; [ImmersiveSurface(HudSurface.RoundEndReport)]internal sealed class VisorFrameRoundReportRenderer:VisorFrameRenderer,IHudRoundEndRowCapacity{public int MaxReportRows{get{return 50;}}readonly List<VisorFrameAttachment>_attachments=new List<VisorFrameAttachment>(1);internal override bool HasLiveAttachment{get{return VisorFrameAttachment.AnyLive(_attachments);}}public override HudSurfaceAttachment Attach(Transform root){return VisorFrameRoundEndAttachment.Open(HudRoundEndPanel.Report,root,_attachments);}}
/// <summary>
/// Same as the report renderer but for the XP panel, without a row capacity.
/// </summary>
[ImmersiveSurface(HudSurface.RoundEndXp)]internal sealed class VisorFrameXpRankRenderer:VisorFrameRenderer{readonly List<VisorFrameAttachment>_attachments=new List<VisorFrameAttachment>(1);internal override bool HasLiveAttachment{get{return VisorFrameAttachment.AnyLive(_attachments);}}public override HudSurfaceAttachment Attach(Transform root){return VisorFrameRoundEndAttachment.Open(HudRoundEndPanel.Xp,root,_attachments);}}
/// <summary>
/// Fines panel counterpart; the list starts with room for one attachment but can hold more.
/// </summary>
[ImmersiveSurface(HudSurface.RoundEndPenalty)]internal sealed class VisorFrameFinesRenderer:VisorFrameRenderer{readonly List<VisorFrameAttachment>_attachments=new List<VisorFrameAttachment>(1);internal override bool HasLiveAttachment{get{return VisorFrameAttachment.AnyLive(_attachments);}}public override HudSurfaceAttachment Attach(Transform root){return VisorFrameRoundEndAttachment.Open(HudRoundEndPanel.Fines,root,_attachments);}}
