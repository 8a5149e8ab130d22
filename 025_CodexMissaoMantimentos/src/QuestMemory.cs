/*
 * Tracks each character's delivery progress and persists it through SideLoader's player save
 * extension. QuestMemory sits on the player and holds the Original state plus extra states created
 * on demand. Component resets it when the uid changes, and Get loads the XML save once before
 * marking it loaded. DeliverySave polls QuestService, then writes all three states as version 3.
 * On load it validates first and replaces only states whose rank is not ahead of the saved one.
 */
namespace CodexMissaoMantimentos { using System; using System.IO; using System.Xml;
 using System.Xml.Serialization; using SideLoader; using SideLoader.SaveData;
 using System.Collections.Generic; using UnityEngine;
 /// <summary>
 /// Defaults of -1 make any missing stage fail validation.
 /// </summary>
 public sealed class ExtraDeliverySave { public string Key; public int Stage=-1; public int PendingBefore=-1; }
 public sealed class DeliverySave : PlayerSaveExtension {
  public string Mission; public ExtraDeliverySave[] Extras;
  internal const string Key=DeliveryCatalog.Original;
  public int Version=-1, Stage=-1, PendingBefore=-1;
  internal void Validate() {
   // Requires the Original key, version 1 to 3, a valid stage, stage 3 or lower for version 1, and
   // PendingBefore of 0 or more for pending stages.
   if (Mission!=Key||(Version!=1&&Version!=2&&Version!=3)||!QuestState.Valid(Stage)||(Version==1&&Stage>3)||(QuestState.IsPending((DeliveryStage)Stage)&&PendingBefore<0)) {
    throw new InvalidDataException("Progresso de Mantimentos invalido;nao reiniciei a missao.");
   }
   if (Version<3&&Extras!=null) { throw new InvalidDataException("Missoes extras em schema antigo."); }
   if (Version==3) {
    // Version 3 needs exactly two extras, each Solar or Medical, with no repeats. Example: two
    // Solar entries fail at keys.Add on the second one.
    if (Extras==null||Extras.Length!=2) { throw new InvalidDataException("Missoes extras ausentes;nao reiniciei."); }
    var keys=new HashSet<string>();
    foreach (var extra in Extras) {
     if (extra==null||(extra.Key!=DeliveryCatalog.Solar&&extra.Key!=DeliveryCatalog.Medical)
      ||!keys.Add(extra.Key)||!QuestState.Valid(extra.Stage)||
      (QuestState.IsPending((DeliveryStage)extra.Stage)&&extra.PendingBefore<0)) {
      throw new InvalidDataException("Progresso de entrega extra invalido.");
     }
    }
   }
  }
  public override void Save(Character character, bool isWorldHost) {
   var memory=QuestMemory.Get(character);
   // Polls before reading so the saved stage reflects the latest progress. Dirty is cleared only
   // after the data is copied.
   QuestService.Poll(character,memory);
   Mission=Key; Version=3; Stage=(int)memory.State.Stage;
   PendingBefore=memory.State.PendingBefore;
   Extras=new ExtraDeliverySave[2];
   // Starts at 1 to skip Original, filling Extras slots 0 and 1 from catalog entries 1 and 2.
   for (int i=1;i<DeliveryCatalog.All.Length;i++) {
    var spec=DeliveryCatalog.All[i]; var state=memory.GetState(spec.Key);
    Extras[i-1]=new ExtraDeliverySave{Key=spec.Key,Stage=(int)state.Stage,
     PendingBefore=state.PendingBefore};
   }
   memory.Dirty=false;
  }
  public override void ApplyLoadedSave(Character character, bool isWorldHost) {
   // Invalid data throws before any state changes.
   Validate();
   var memory=QuestMemory.Component(character);
   if (memory.Dirty) { return; }
   // Unloaded memory is overwritten. Loaded memory is overwritten only if its rank is not above
   // the saved rank. Example: in-memory rank 2 against saved rank 1 keeps the memory.
   if (!memory.Loaded||QuestState.Rank(memory.State.Stage)<=QuestState.Rank((DeliveryStage)Stage)) {
    memory.State=new QuestState((DeliveryStage)Stage,PendingBefore,20);
   }
   if (Extras!=null) {
    foreach (var saved in Extras) {
     var current=memory.GetState(saved.Key);
     if (!memory.Loaded||QuestState.Rank(current.Stage)<=QuestState.Rank((DeliveryStage)saved.Stage)) {
      // NewState gives each extra its catalog reward quantity.
      memory.ExtraStates[saved.Key]=DeliveryCatalog.Get(saved.Key)
       .NewState((DeliveryStage)saved.Stage,saved.PendingBefore);
     }
    }
   }
   memory.Loaded=true;
   Plugin.Log?.LogMessage("[Mantimentos] LOAD uid="+memory.PlayerUid+";stage="+
    memory.State.Stage);
  }
 }
 internal sealed class QuestMemory : MonoBehaviour {
  internal string PlayerUid;
  internal bool Loaded, Dirty;
  internal QuestState State;
  internal readonly Dictionary<string,QuestState> ExtraStates=
   new Dictionary<string,QuestState>();
  private bool _confirmationErrorLogged;
  /// <summary>
  /// Original maps to State. Any other key creates and stores a NotStarted state on first access,
  /// and an unknown key throws.
  /// </summary>
  internal QuestState GetState(string key) {
   if (key==DeliveryCatalog.Original) { return State; }
   QuestState state;
   if (!ExtraStates.TryGetValue(key,out state)) {
    state=DeliveryCatalog.Get(key).NewState(DeliveryStage.NotStarted,-1);
    ExtraStates.Add(key,state);
   }
   return state;
  }
  private void Update() {
   try {
    if (Loaded&&State!=null) { QuestService.Poll(GetComponent<Character>(),this); }
    // The flag clears after any frame without an exception, so an error repeated every frame is
    // logged once until a clean frame occurs. Exceptions are swallowed.
    _confirmationErrorLogged=false;
   } catch (Exception exception) {
    if (!_confirmationErrorLogged) {
     _confirmationErrorLogged=true;
     Plugin.Log?.LogError("[Mantimentos] Confirmacao pendente preservada: "+exception);
    }
   }
  }
  internal static QuestMemory Component(Character player) {
   // Throws for a null player or a blank uid.
   if (player == null || string.IsNullOrWhiteSpace(player.UID.ToString())) { throw new InvalidOperationException("Personagem sem UID pronto."); }
   var memory=player.GetComponent<QuestMemory>()??player.gameObject.AddComponent<QuestMemory>();
   var uid=player.UID.ToString();
   // A new uid wipes all state and clears Loaded, so the next Get rereads that player's save.
   if (memory.PlayerUid != uid) { memory.PlayerUid=uid; memory.Loaded=false; memory.Dirty=false; memory.State=new QuestState(DeliveryStage.NotStarted,-1,20); memory.ExtraStates.Clear(); }
   return memory;
  }
  internal static QuestMemory Get(Character player) {
   var memory=Component(player);
   if (memory.Loaded) { return memory; }
   string path = PlayerSaveExtension.GetSaveFilePath<DeliverySave>(memory.PlayerUid);
   // With no file, the fresh NotStarted state is used. A failed read or validation throws before
   // Loaded is set, so the next Get tries again.
   if (File.Exists(path)) {
    using (var reader = XmlReader.Create(path, new XmlReaderSettings {
     DtdProcessing = DtdProcessing.Prohibit})) {
     var save=(DeliverySave)new XmlSerializer(typeof(DeliverySave)).Deserialize(reader);
     save.ApplyLoadedSave(player,false);
    }
   }
   memory.Loaded=true;
   Plugin.Log?.LogMessage("[Mantimentos] READY uid="+memory.PlayerUid+";stage="+
    memory.State.Stage+";extras="+memory.ExtraStates.Count);
   return memory;
  }
 }
}
