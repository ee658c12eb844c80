/*
 * Runs one shared round-end page that draws the report, fines and XP panels as a single visor
 * overlay for every attached round-end surface. Attachments join and leave through the static
 * entry points. The first join builds the UI tree under the frame plane, and the last leave
 * destroys it. While the model reports Running, a hidden LateUpdate driver polls the panel
 * sources, steps the model and redraws; otherwise the driver is switched off. Redraw compares the
 * model's version counters with the last drawn ones, so texts, marks, ticks and strokes are
 * rebuilt only when the model changed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;
using SYVADEX.Themes.Hairline;
namespace SYVADEX.Themes.Immersive; internal sealed class VisorFrameRoundEndPage:IVisorHudLightMember,IVisorHudLightOwner{
/// <summary>
/// Panel indices double as casts of HudRoundEndPanel and as indices into every per-panel array
/// below; BlockNames follows the same order.
/// </summary>
const int Panels=3,Report=0,Fines=1,Xp=2;static readonly string[]BlockNames={"Report","Fines","Xp"};
/// <summary>
/// Label slots 0 to 24 are fixed, and each of the 50 crew rows owns 8 consecutive slots starting at
/// CrewName(row). Slot 20 is the live counter, and slots from LabelCap upward are drawn after the
/// crew rows. UnderIndex places each mesh pair's Under layer right after the glow ink and before
/// the Texts rect in its block.
/// </summary>
const int MarkCap=52,LabelCap=425,FixedLabels=25,CrewRows=50,CrewTexts=8,CounterSlot=20,RuleCap=4,StripCap=80,TickCount=10,UnderIndex=1;
/// <summary>
/// TicksWidth is the span over which the tick bar's slope is measured; lit ticks draw at level 1
/// and the rest at 0.28.
/// </summary>
const float LabelSize=12.696f,LabelAdvance=0.86f,TicksWidth=78.0911f,TickLit=1f,TickDim=0.28f;
static readonly string[]TickParts={"charge-bar-tick-0","charge-bar-tick-1","charge-bar-tick-2","charge-bar-tick-3","charge-bar-tick-4","charge-bar-tick-5","charge-bar-tick-6","charge-bar-tick-7","charge-bar-tick-8","charge-bar-tick-9"};
/// <summary>
/// A single instance sits behind all static members; the destroy handler is held in a field so the
/// same delegate can be both added to and removed from LayerDestroying.
/// </summary>
static readonly VisorFrameRoundEndPage Page=new VisorFrameRoundEndPage();readonly Action _onLayerDestroying;
VisorFrameRoundEndPage(){_onLayerDestroying=Drop;}
internal static VisorRoundEndPageModel Model{get{return Page._model;}}
internal static void Join(VisorFrameRoundEndAttachment attachment){Page.JoinCore(attachment);}
internal static void Leave(VisorFrameRoundEndAttachment attachment){Page.LeaveCore(attachment);}
internal static void Wake(){Page.SyncDriver();}
internal static bool ReportLive{get{return Page._reportLive;}}
/// <summary>
/// Stops the report from counting as live and ends the model's animation at once; SyncDriver then
/// sets the driver to match the model's Running state.
/// </summary>
internal static void EndRound(){VisorFrameRoundEndPage p=Page;p._reportLive=false;p._model.EndAtOnce();p.Redraw();p.SyncDriver();}
/// <summary>
/// Reads each panel's state before EndAtOnce changes it, then restarts every joined feed with the
/// flag of its own panel. A Fines attachment restarts with the Fines flag, and any attachment that
/// is neither Report nor Fines restarts with the Xp flag.
/// </summary>
internal static void OnReportFilled(){VisorFrameRoundEndPage p=Page;VisorRoundEndPageModel m=p._model;bool report=m.Reads(HudRoundEndPanel.Report),fines=m.Reads(HudRoundEndPanel.Fines),xp=m.Reads(HudRoundEndPanel.Xp);m.EndAtOnce();for(int i=0;i<p._joined.Count;i++){VisorFrameRoundEndAttachment a=p._joined[i];a.Feed.Restart(a.Panel==HudRoundEndPanel.Fines?fines:a.Panel==HudRoundEndPanel.Report?report:xp);}p._reportLive=true;p.Redraw();p.SyncDriver();}
public float LightAlpha{get{return _group!=null?_group.alpha:0f;}}
/// <summary>
/// Stores the light even before the page is built. Once built, hands it to every label, spare, mark
/// and the tick bar, and gives the panel inks its graphic material (null when there is no light).
/// Clearing _covered forces Cover to send the cover rectangle to the new light.
/// </summary>
public void UseLight(VisorHudLight light){_light=light;if((object)_root==null)return;for(int i=0;i<_labels.Length;i++){if(_labels[i]!=null)_labels[i].UseLight(light);if(_spares[i]!=null)_spares[i].UseLight(light);}Material m=light!=null?light.GraphicMaterial:null;for(int i=0;i<Panels;i++){if(_inks[i]!=null)_inks[i].material=m;}for(int i=0;i<_marks.Length;i++){if(_marks[i]!=null)_marks[i].UseLight(light);}if(_ticks!=null)_ticks.UseLight(light);_covered=false;Cover();}
readonly VisorRoundEndPageModel _model=new VisorRoundEndPageModel();
/// <summary>
/// Holds every joined attachment, while _panels keeps only the one currently drawn for each panel.
/// </summary>
readonly List<VisorFrameRoundEndAttachment>_joined=new List<VisorFrameRoundEndAttachment>(Panels);
readonly VisorFrameRoundEndAttachment[]_panels=new VisorFrameRoundEndAttachment[Panels];
/// <summary>
/// One stroke buffer per block, shared by that block's glow and ink so both draw the same rules and
/// strips.
/// </summary>
readonly VisorFrameStrokes[]_strokes={new VisorFrameStrokes(),new VisorFrameStrokes(),new VisorFrameStrokes()};
readonly RectTransform[]_blocks=new RectTransform[Panels];
readonly RectTransform[]_texts=new RectTransform[Panels];
readonly CanvasGroup[]_blockGroups=new CanvasGroup[Panels];
readonly VisorFrameInk[]_glows=new VisorFrameInk[Panels];
readonly VisorFrameInk[]_inks=new VisorFrameInk[Panels];
readonly VisorFrameMeshPair[]_marks=new VisorFrameMeshPair[MarkCap];
readonly VisorMeshGroup[]_markGroups=new VisorMeshGroup[MarkCap];
readonly bool[]_markBig=new bool[MarkCap];
/// <summary>
/// Per-slot label cache with one spare each; _labelCaps and _spareCaps record the cap each label
/// was built with, since a label is reused only for an equal cap.
/// </summary>
VisorFrameLabel[]_labels=new VisorFrameLabel[LabelCap];
float[]_labelCaps=new float[LabelCap];
VisorFrameLabel[]_spares=new VisorFrameLabel[LabelCap];
float[]_spareCaps=new float[LabelCap];
/// <summary>
/// Drawn versions start at -1 so the first Redraw after a build draws everything; _tokenText and
/// _tokenCount cache the last counter string and its token count.
/// </summary>
int _drawnVersion=-1,_drawnStrokes=-1,_drawnRows=0,_tokenCount;string _tokenText;bool _covered;
float _coverLeft,_coverTop,_coverRight,_coverBottom;
RectTransform _root;CanvasGroup _group;Driver _driver;TMP_FontAsset _font;VisorMeshPart _bigPart,_smallPart;VisorMeshGroup _tickGroup;
VisorFrameMeshPair _ticks;VisorHudLight _light;VisorFrameBounds _bigInk,_smallInk;bool _partsRead,_reportLive;
/// <summary>
/// Ignores attachments without a feed and never lists one twice; the latest join takes over its
/// panel's slot. The (object) check spots a root whose Unity object was destroyed outside Drop, so
/// stale state is dropped before a fresh Build.
/// </summary>
void JoinCore(VisorFrameRoundEndAttachment attachment){if(attachment?.Feed==null)return;if(!_joined.Contains(attachment))_joined.Add(attachment);_panels[(int)attachment.Panel]=attachment;if((object)_root!=null&&_root==null)Drop();if((object)_root==null)Build();Redraw();SyncDriver();}
/// <summary>
/// If the leaving attachment owned its panel, the slot falls to the last remaining joined
/// attachment of that panel, or stays null. When nothing is left, the tree is destroyed and mesh
/// parts are forgotten so the next Build reads them again.
/// </summary>
void LeaveCore(VisorFrameRoundEndAttachment attachment){if(!_joined.Remove(attachment))return;int panel=(int)attachment.Panel;if(ReferenceEquals(_panels[panel],attachment)){_panels[panel]=null;for(int i=0;i<_joined.Count;i++)if((int)_joined[i].Panel==panel)_panels[panel]=_joined[i];}if(_joined.Count==0){Drop();ForgetParts();return;}Redraw();SyncDriver();}
/// <summary>
/// Builds nothing while the frame has no plane; because _root stays null, the next join tries
/// again.
/// </summary>
void Build(){RectTransform plane=ImmersiveFrame.Plane;if(plane==null)return;
 _font=VisorFrameRoundEndAttachment.FrameFont();_root=HairlineChrome.CreateRect(plane,"RoundEndPage");_group=NewGroup(_root);VisorFrameGlassBend.FreeOfRootGate(_group);_root.gameObject.AddComponent<Canvas>();
 _model.SetAdvance(VisorFontRuler.AdvancePerCap(_root,_font,LabelSize,LabelAdvance,false));
 // Child order in each block is glow, Texts, ink, so rule glow sits under the text and rule ink
 // above it.
 for(int b=0;b<Panels;b++){RectTransform block=HairlineChrome.CreateRect(_root,BlockNames[b]);_blocks[b]=block;_blockGroups[b]=NewGroup(block);_glows[b]=VisorFrameInk.Create(block,"RulesGlow",_strokes[b],true);_texts[b]=HairlineChrome.CreateRect(block,"Texts");_inks[b]=VisorFrameInk.Create(block,"RulesInk",_strokes[b],false);}
 // The tick bar exists only when all ten tick parts were found; it starts disabled and DrawTicks
 // turns it on.
 ReadParts();if(_tickGroup!=null){_ticks=VisorFrameMeshPair.Create(_blocks[Report],"Ticks",_tickGroup);_ticks.Under.transform.SetSiblingIndex(UnderIndex);Enable(_ticks,false);RaiseInk(Report);}
 _driver=_root.gameObject.AddComponent<Driver>();_driver.Owner=this;_driver.enabled=false;
 // Resetting the drawn counters makes the next Redraw treat the new tree as empty.
 _drawnVersion=_drawnStrokes=-1;_drawnRows=0;_covered=false;ImmersiveFrame.LayerDestroying+=_onLayerDestroying;VisorHudLight.Join(this);}
/// <summary>
/// Returns at once when nothing is built. Unsubscribes and leaves the light before destroying the
/// tree, then clears the cached object references into it; label caps and mark groups are kept.
/// </summary>
void Drop(){if((object)_root==null)return;ImmersiveFrame.LayerDestroying-=_onLayerDestroying;VisorHudLight.Leave(this);if(_root!=null)UnityEngine.Object.DestroyImmediate(_root.gameObject);_root=null;_group=null;_driver=null;_ticks=null;_light=null;Array.Clear(_blocks,0,Panels);Array.Clear(_texts,0,Panels);Array.Clear(_blockGroups,0,Panels);Array.Clear(_glows,0,Panels);Array.Clear(_inks,0,Panels);Array.Clear(_marks,0,_marks.Length);Array.Clear(_labels,0,_labels.Length);Array.Clear(_spares,0,_spares.Length);}
/// <summary>
/// Runs once until ForgetParts resets the flag. A missing tick part drops the whole tick group, and
/// triangle bounds are computed only for parts that exist.
/// </summary>
void ReadParts(){if(_partsRead)return;_partsRead=true;VisorMeshPart[]parts=new VisorMeshPart[TickParts.Length];bool whole=true;for(int i=0;i<parts.Length;i++){parts[i]=ImmersiveThemePackage.Part(TickParts[i]);whole&=parts[i]!=null;}_tickGroup=whole?new VisorMeshGroup(parts):null;_bigPart=ImmersiveThemePackage.Part("warning-triangle");_smallPart=ImmersiveThemePackage.Part("warning-small-triangle");if(_bigPart!=null)_bigInk=VisorFrameBounds.Of(_bigPart,1);if(_smallPart!=null)_smallInk=VisorFrameBounds.Of(_smallPart,1);}
void ForgetParts(){_partsRead=false;_tickGroup=null;_bigPart=_smallPart=null;Array.Clear(_markGroups,0,_markGroups.Length);}
/// <summary>
/// Sources are polled at most once per frame even when several panels share one, checked by
/// reference against those already polled.
/// </summary>
void Tick(){VisorHudLight.Follow();VisorRoundEndPageModel model=_model;if(!model.Running){Redraw();SyncDriver();return;}bool report=StockShows(Report),fines=StockShows(Fines),xp=StockShows(Xp);IHudRoundEndSource first=PolledSource(Report,report),second=PolledSource(Fines,fines),third=PolledSource(Xp,xp);if(first!=null)first.Poll();if(second!=null&&!ReferenceEquals(second,first))second.Poll();if(third!=null&&!ReferenceEquals(third,first)&&!ReferenceEquals(third,second))third.Poll();if(model.Reads(HudRoundEndPanel.Report))_panels[Report]?.Feed.MirrorNotes();if(report)_panels[Report].HoldStock();if(fines)_panels[Fines].HoldStock();if(xp)_panels[Xp].HoldStock();
 // The model steps on unscaled time, so its animation keeps going when game time is paused or
 // slowed.
 model.SetTokens(Tokens());model.Step(Time.unscaledTime,report,fines,xp);Redraw();}
bool StockShows(int panel){VisorFrameRoundEndAttachment attachment=_panels[panel];return (object)attachment!=null&&_model.Reads((HudRoundEndPanel)panel)&&attachment.StockShows();}
/// <summary>
/// A panel's source is polled when the page shows its stock text or the model shows the panel;
/// otherwise null is returned.
/// </summary>
IHudRoundEndSource PolledSource(int panel,bool pageShows){if(!pageShows&&!_model.Shows((HudRoundEndPanel)panel))return null;return _panels[panel]?.Feed.Source;}
/// <summary>
/// Recounts tokens only when the counter's string reference changes; returns 0 when there is no
/// strip or counter, or the strip is inactive.
/// </summary>
int Tokens(){VisorRoundEndTokenStrip strip=VisorRoundEndTokenStrip.Current;TMP_Text text=strip?.Counter;if(text==null||!strip.Root.gameObject.activeInHierarchy)return 0;string content=text.text;if(!ReferenceEquals(content,_tokenText)){_tokenText=content;_tokenCount=VisorRoundEndPageText.Tokens(content);}return _tokenCount;}
void SyncDriver(){if((object)_driver==null)return;bool run=_model.Running;if(_driver.enabled!=run)_driver.enabled=run;}
/// <summary>
/// Texts, marks and ticks redraw only on a new model Version, and strokes only on a new
/// StrokesVersion. Alphas and cover are applied on every call, but SetAlpha and Cover skip
/// unchanged values.
/// </summary>
void Redraw(){if((object)_root==null)return;VisorRoundEndPageModel model=_model;if(model.Version!=_drawnVersion){_drawnVersion=model.Version;DrawTexts(model);DrawMarks(model);DrawTicks(model);}if(model.StrokesVersion!=_drawnStrokes){_drawnStrokes=model.StrokesVersion;DrawStrokes(model);}
 SetAlpha(_group,model.Present?VisorFrameGlassBend.GateAlpha:0f);for(int b=0;b<Panels;b++)SetAlpha(_blockGroups[b],model.BlockAlpha((HudRoundEndPanel)b));Cover();}
/// <summary>
/// Rows up to the larger of the current and previous row count are visited, so labels of rows that
/// disappeared are revisited and hidden when they print nothing.
/// </summary>
void DrawTexts(VisorRoundEndPageModel model){EnsureLabels(model.LabelCount);for(int slot=0;slot<FixedLabels;slot++)DrawLabel(model,slot);int shown=Math.Min(Math.Max(model.ShownRows,_drawnRows),CrewRows);for(int row=0;row<shown;row++){int first=VisorRoundEndPageModel.CrewName(row);for(int i=0;i<CrewTexts;i++)DrawLabel(model,first+i);}_drawnRows=model.ShownRows;for(int slot=LabelCap;slot<model.LabelCount;slot++)DrawLabel(model,slot);}
/// <summary>
/// Slot 20 takes its length from Printed and its characters from CounterChars; every other slot
/// prints its whole literal. Zero printed characters hides any existing label without creating one.
/// </summary>
void DrawLabel(VisorRoundEndPageModel model,int slot){bool counter=slot==CounterSlot;string literal=counter?null:model.Text(slot);int printed=counter?model.Printed(slot):literal.Length;if(printed==0){if(_labels[slot]!=null)_labels[slot].Show(false);return;}VisorFrameLabel label=LabelFor(model,slot);
 if(counter)label.SetText(model.CounterChars,printed);else label.SetText(literal);
 label.SetSpacing(model.Spacing(slot));label.SetLevel(model.Level(slot));label.SetColour(model.Warn(slot)?ImmersiveStyle.Warning:ImmersiveStyle.Frame);VisorFrameGlassBend.Place(label,model.X(slot),model.Y(slot));label.Show(true);}
/// <summary>
/// Reuses the current label if its cap matches, else swaps in a spare built for that cap, or
/// creates one. The replaced label is hidden and kept as the spare only if the spare slot is free.
/// Example: current built at 12, spare at 16, new cap 16 takes the spare and parks the 12 label as
/// the new spare.
/// </summary>
VisorFrameLabel LabelFor(VisorRoundEndPageModel model,int slot){
 float cap=model.Cap(slot);VisorFrameLabel current=_labels[slot];if(current!=null&&_labelCaps[slot]==cap)return current;
 VisorFrameLabel spare=null;if(_spares[slot]!=null&&_spareCaps[slot]==cap){spare=_spares[slot];_spares[slot]=null;}
 if(current!=null){current.Show(false);if(_spares[slot]==null){_spares[slot]=current;_spareCaps[slot]=_labelCaps[slot];}}
 if(spare==null){spare=new VisorFrameLabel(_texts[(int)VisorRoundEndPageModel.Block(slot)],"Text",_font,cap,model.Level(slot),TextAlignmentOptions.BaselineLeft,ImmersiveStyle.Frame,false,0f,false);spare.UseLight(_light);}
 _labels[slot]=spare;_labelCaps[slot]=cap;return spare;}
/// <summary>
/// Only grows, keeping all four arrays the same length.
/// </summary>
void EnsureLabels(int count){if(_labels.Length>=count)return;Array.Resize(ref _labels,count);Array.Resize(ref _labelCaps,count);Array.Resize(ref _spares,count);Array.Resize(ref _spareCaps,count);}
void DrawMarks(VisorRoundEndPageModel model){for(int m=0;m<MarkCap;m++){if(!model.MarkShown(m)){if(_marks[m]!=null)Enable(_marks[m],false);continue;}VisorRoundEndMark mark=model.Mark(m);
 // Scale maps the part's ink span to the mark's height, e.g. height 10 over a span of 20 gives
 // 0.5; with no positive span the mark stays hidden.
 VisorFrameBounds ink=mark.Big?_bigInk:_smallInk;float width=ink.Bottom-ink.Top;VisorFrameMeshPair pair=width>0f?MarkPair(m,mark.Big):null;if(pair==null){if(_marks[m]!=null)Enable(_marks[m],false);continue;}
 VisorMeshPart part=mark.Big?_bigPart:_smallPart;float scale=mark.Height/width;
 // The part is centred on mark.X with its ink bottom on the bent foot line, and slope corrects y
 // for the horizontal shift: CentreX 8 at scale 0.5 moves it 4 left and changes y by minus slope
 // times 4.
 float x=mark.X,y=VisorGlassBend.Y(mark.X,mark.FootY),slope=VisorGlassBend.Slope(mark.X,mark.FootY);float dx=scale*part.CentreX;
 pair.Place(x-dx,y-scale*ink.Bottom-slope*dx,slope,scale);Enable(pair,true);}}
/// <summary>
/// Keeps a one-part mesh group per mark, rebuilt when the mark switches between big and small, and
/// recreates the mark's pair only when its group changed. New pairs go into the mark's block, and
/// RaiseInk puts light layers and ink back on top.
/// </summary>
VisorFrameMeshPair MarkPair(int m,bool big){VisorMeshGroup group=_markGroups[m];if(group==null||_markBig[m]!=big){VisorMeshPart part=big?_bigPart:_smallPart;if(part==null)return null;group=new VisorMeshGroup(new[]{part});_markGroups[m]=group;_markBig[m]=big;}VisorFrameMeshPair pair=_marks[m];if(pair!=null&&ReferenceEquals(pair.Group,group))return pair;if(pair!=null){UnityEngine.Object.DestroyImmediate(pair.Under.gameObject);UnityEngine.Object.DestroyImmediate(pair.Light.gameObject);}int b=(int)VisorRoundEndPageModel.MarkBlock(m);pair=VisorFrameMeshPair.Create(_blocks[b],"Mark",group);pair.Under.transform.SetSiblingIndex(UnderIndex);pair.UseLight(_light);_marks[m]=pair;RaiseInk(b);return pair;}
void DrawTicks(VisorRoundEndPageModel model){VisorFrameMeshPair pair=_ticks;if(pair==null)return;bool shown=model.TicksShown;Enable(pair,shown);if(!shown)return;
 // Slope is the bend's rise across the bar width, e.g. a rise of 3.9 over 78.09 gives about 0.05.
 float x=model.TicksX,y=model.TicksY;float rise=VisorGlassBend.Y(x+TicksWidth,y)-VisorGlassBend.Y(x,y);
 pair.Place(x,VisorGlassBend.Y(x,y),rise/TicksWidth,1f);
 // SetLevel reports a change, and vertices are resent only then; with lit 3, ticks 0 to 2 draw at
 // 1 and ticks 3 to 9 at 0.28.
 int lit=model.TicksLit;bool resend=false;for(int i=0;i<TickCount;i++)resend|=_tickGroup.SetLevel(i,i<lit?TickLit:TickDim);if(resend){pair.Under.SetVerticesDirty();pair.Light.SetVerticesDirty();}}
/// <summary>
/// Rebuilds all three stroke buffers from scratch. Each shown rule goes to its block as one
/// segment, and each shown strip becomes a polyline over model points First to First+Count-1.
/// </summary>
void DrawStrokes(VisorRoundEndPageModel model){for(int b=0;b<Panels;b++)_strokes[b].Clear();for(int i=0;i<RuleCap;i++){if(!model.RuleShown(i))continue;VisorRoundEndRule r=model.Rule(i);VisorFrameGlassBend.Rule(_strokes[(int)VisorRoundEndPageModel.RuleBlock(i)],r.X0,r.X1,r.Y,r.Level,r.Width,ImmersiveStyle.Frame);}for(int i=0;i<StripCap;i++){if(!model.StripShown(i))continue;VisorRoundEndStrip strip=model.Strip(i);VisorFrameStrokes stroke=_strokes[(int)VisorRoundEndPageModel.StripBlock(i)];stroke.Begin();for(int p=0;p<strip.Count;p++){VisorRoundEndPoint point=model.Point(strip.First+p);stroke.Point(point.X,point.Y,point.Level);}stroke.End(strip.Width,strip.Closed,ImmersiveStyle.Frame,0f,true);}
for(int b=0;b<Panels;b++){_glows[b].SetVerticesDirty();_inks[b].SetVerticesDirty();}}
/// <summary>
/// Sends the cover rectangle to the light only when it differs from the last one sent, or after
/// UseLight cleared _covered.
/// </summary>
void Cover(){if((object)_light==null)return;VisorRoundEndPageModel model=_model;float left=model.CoverLeft,top=model.CoverTop,right=model.CoverRight,bottom=model.CoverBottom;if(_covered&&left==_coverLeft&&top==_coverTop&&right==_coverRight&&bottom==_coverBottom)return;_covered=true;_coverLeft=left;_coverTop=top;_coverRight=right;_coverBottom=bottom;_light.Cover(this,left,top,right,bottom,false);}
/// <summary>
/// Moves the block's mark light layers, then the tick light for Report, then the ink to the end,
/// leaving the ink topmost.
/// </summary>
void RaiseInk(int block){for(int m=0;m<MarkCap;m++)if(_marks[m]!=null&&(int)VisorRoundEndPageModel.MarkBlock(m)==block)_marks[m].Light.transform.SetAsLastSibling();if(block==Report&&_ticks!=null)_ticks.Light.transform.SetAsLastSibling();_inks[block].transform.SetAsLastSibling();}
/// <summary>
/// New groups start fully transparent and ignore input; Redraw sets their alpha.
/// </summary>
static CanvasGroup NewGroup(RectTransform rect){CanvasGroup group=rect.gameObject.AddComponent<CanvasGroup>();group.interactable=false;group.blocksRaycasts=false;group.alpha=0f;return group;}
static void SetAlpha(CanvasGroup group,float alpha){if(group.alpha!=alpha)group.alpha=alpha;}
static void Enable(VisorFrameMeshPair pair,bool on){if(pair.Under.enabled==on)return;pair.Under.enabled=on;pair.Light.enabled=on;}
/// <summary>
/// Enabled only while the model runs, so Tick runs once per frame after Update only during that
/// time.
/// </summary>
sealed class Driver:MonoBehaviour{internal VisorFrameRoundEndPage Owner;void LateUpdate(){Owner?.Tick();}}}
