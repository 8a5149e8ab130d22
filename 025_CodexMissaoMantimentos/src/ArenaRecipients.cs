/*
 * Positions two arena NPCs on a raised floor and gives each a generated dialogue, then shows or
 * hides them by how close local players are. Ready returns false until every step passes, so
 * callers have to keep calling it. Its progress lives on an ArenaRecipientHost added to the
 * character. Ready waits for visuals and an animator plus a 2-second real-time delay, then finds a
 * floor by raycast and checks that the body space is clear. Only then does it teleport the NPC,
 * attach the dialogue and set host.Ready. On its own, the host switches the character's renderers
 * every half second.
 */
namespace CodexMissaoMantimentos { using NodeCanvas.DialogueTrees; using SideLoader; using UnityEngine;
 internal static class ArenaRecipients {
  /// <summary>
  /// Only the Kael and Nara uids count as recipients. Every other character is rejected by Ready
  /// before any host is added.
  /// </summary>
  internal static bool IsRecipient(string uid) { return uid == DeliveryCatalog.Kael || uid == DeliveryCatalog.Nara; }
  internal static Vector3 Position(string uid) {
   // Kael is placed at x -33 and any other uid at x -1, both at the same z. TrySurface reads only
   // x and z from this value, because it casts down from a fixed height of 280.
   return new Vector3(uid == DeliveryCatalog.Kael ? -33f : -1f,255f,1814.7f);
  }
  internal static bool Ready(Character character) {
   string uid = character.UID.ToString();
   if (!IsRecipient(uid)) { return false; }
   // The host keeps the ready flag and the delay deadline between calls, so each retry continues
   // where the last one stopped.
   ArenaRecipientHost host = character.GetComponent<ArenaRecipientHost>() ?? character.gameObject.AddComponent<ArenaRecipientHost>();
   if (host.Ready) { return true; }
   // If visuals or the animator are missing, the deadline is reset to 0. The 2-second delay then
   // starts again only once both exist.
   if (character.GetComponentInChildren<CharacterVisuals>(true) == null || character.Animator == null) {
    host.ReadyAfter = 0f; return false;
   }
   // A ReadyAfter of 0 means no delay has started yet. Example: a first passing call at realtime
   // 10 sets 12 and returns false, and calls before 12 stop at the next check.
   if (host.ReadyAfter == 0f) { host.ReadyAfter = Time.realtimeSinceStartup + 2f; return false; }
   if (Time.realtimeSinceStartup < host.ReadyAfter) { return false; }
   Vector3 surface; Collider support;
   if (!TrySurface(Position(uid),out surface,out support)) {
    host.Wait("piso alto nativo ainda ausente"); return false;
   }
   // Tests a capsule from 0.8 to 1.8 units above the floor with radius 0.65. The supporting
   // collider, this character's own colliders and floor-named colliders are ignored. Any other hit
   // waits and logs the blocker's name.
   foreach (Collider blocker in Physics.OverlapCapsule(surface+Vector3.up*0.8f,
    surface+Vector3.up*1.8f,0.65f,Global.GeneralEnvironmentMask,
    QueryTriggerInteraction.Ignore)) {
    if (blocker != null && blocker != support && blocker.GetComponentInParent<Character>() != character) {
     if (IsFloor(blocker)) { continue; }
     host.Wait("corpo bloqueado por "+blocker.name); return false;
    }
   }
   // Lifts the NPC 0.12 above the hit point. Kael faces yaw 90 and the other uid faces yaw 270.
   character.Teleport(surface+Vector3.up*0.12f,Quaternion.Euler(
    0f,uid==DeliveryCatalog.Kael?90f:270f,0f));
   // A null profile or a missing template returns false before Ready is set, so the next call
   // teleports again. A broken template throws out of Ready instead.
   if (!AttachBaseDialogue(character,VillageLore.Get(uid))) { return false; }
   CharacterVisuals visuals = character.GetComponentInChildren<CharacterVisuals>(true);
   // VisualRaised stops the 0.08 lift from stacking on retries. The lift is skipped when the
   // visuals sit on the character's root transform.
   if (visuals != null && visuals.transform != character.transform && !host.VisualRaised) {
    visuals.transform.localPosition += Vector3.up*0.08f; host.VisualRaised = true;
   }
   host.Ready = true;
   Plugin.Log?.LogMessage("[EntregasArena] NPC PRONTO uid="+uid+";world="+
    character.transform.position+";piso="+support.name+";foraR40combate");
   return true;
  }
  /// <summary>
  /// Floors are recognised by collider name alone, using an ordinal prefix match or one exact name.
  /// </summary>
  private static bool IsFloor(Collider collider) {
   return collider.name.StartsWith("Campo_Oeste_Setor_",System.StringComparison.Ordinal) ||
    collider.name == "CampoMecanico_Arena_Piso";
  }
  /// <summary>
  /// Casts 60 units down from y 280, so hits can only lie between 280 and 220. It skips non-floor
  /// colliders, slopes whose normal.y is below 0.8, and points at or below 220, then keeps the
  /// highest remaining hit. Example: floor hits at 250 and 240 give surface y 250. With no hit it
  /// returns false and surface keeps the input position.
  /// </summary>
  internal static bool TrySurface(Vector3 position, out Vector3 surface,
   out Collider support) {
   surface = position; support = null;
   foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(position.x,280f,
    position.z),Vector3.down,60f,Global.GeneralEnvironmentMask,
    QueryTriggerInteraction.Ignore)) {
    if (hit.collider == null || !IsFloor(hit.collider)) { continue; }
    if (hit.normal.y < 0.8f || hit.point.y <= 220f) { continue; }
    if (support == null || hit.point.y > surface.y) { surface = hit.point; support = hit.collider; }
   }
   return support != null;
  }
  private static bool AttachBaseDialogue(Character character,
   LoreProfile profile) {
   if (profile == null) { return false; }
   // Walks up from each existing controller toward the character, looking for the generated name
   // prefix. If one is found the dialogue counts as attached, so repeated Ready calls add no
   // duplicate.
   foreach (DialogueTreeController existing in
    character.GetComponentsInChildren<DialogueTreeController>(true)) {
    for (Transform t=existing.transform;t!=null&&t!=character.transform;t=t.parent) {
     if (t.name.StartsWith("Entregas_Arena_Dialogo_",
      System.StringComparison.Ordinal)) { return true; }
    }
   }
   GameObject template=Resources.Load<GameObject>("editor/templates/TrainerTemplate");
   if (template==null) { return false; }
   var instance=Object.Instantiate(template);
   instance.name="Entregas_Arena_Dialogo_"+profile.Uid;
   instance.transform.SetParent(character.transform,false);
   // On any failure the new instance is destroyed and the exception rethrown, so no partly built
   // dialogue stays under the character.
   try {
    DialogueTreeController controller=instance.GetComponentInChildren<DialogueTreeController>(true);
    DialogueActor actor=instance.GetComponentInChildren<DialogueActor>(true);
    var graph=controller==null?null:controller.graph;
    if (graph==null||actor==null) {
     throw new System.InvalidOperationException("TrainerTemplate incompleto.");
    }
    string name=character.Name;
    actor.SetName(name);
    var tree=graph as DialogueTree;
    var parameters=tree==null?null:At.GetField<DialogueTree>(tree,
     "_actorParameters") as System.Collections.Generic.List<DialogueTree.ActorParameter>;
    if (parameters==null||parameters.Count==0) {
     throw new System.InvalidOperationException("Actor do dialogo ausente.");
    }
    parameters[0].actor=actor; parameters[0].name=name;
    // The template's nodes are replaced. Greet leads into one choice node with three options.
    // Replies 0 and 1 link back to the choice, while reply 2 has no outgoing link, so the
    // conversation ends there.
    graph.allNodes.Clear();
    var greet=graph.AddNode<StatementNodeExt>();
    greet.statement=new Statement(profile.Greeting); greet.SetActorName(name);
    var choice=graph.AddNode<MultipleChoiceNodeExt>();
    graph.primeNode=greet; graph.ConnectNodes(greet,choice,-1,-1);
    string[] prompts={profile.Topic,profile.Personal,"Ate mais."};
    string[] answers={profile.Answer,profile.Story,
     "Volte inteiro. Conversaremos aqui fora."};
    for (int i=0;i<3;i++) {
     choice.availableChoices.Add(new MultipleChoiceNodeExt.Choice(
      new Statement(prompts[i])));
     var reply=graph.AddNode<StatementNodeExt>(); reply.SetActorName(name);
     reply.statement=new Statement(answers[i]);
     graph.ConnectNodes(choice,reply,i,-1);
     if (i<2) { graph.ConnectNodes(reply,choice,-1,-1); }
    }
    instance.SetActive(true);
    return true;
   } catch { Object.Destroy(instance); throw; }
  }
 }
 internal sealed class ArenaRecipientHost : MonoBehaviour {
  internal bool Ready; internal bool VisualRaised; internal float ReadyAfter;
  private float _nextScan; private float _nextWarning;
  /// <summary>
  /// The renderer list is cached and refreshed only when it is empty or when Ready has just turned
  /// true.
  /// </summary>
  private Renderer[] _renderers;
  private bool _cachedReady;
  /// <summary>
  /// Logs at most once per 30 seconds of unscaled time per host. Any reason given inside that
  /// window is dropped.
  /// </summary>
  internal void Wait(string reason) {
   if (Time.unscaledTime<_nextWarning) { return; }
   _nextWarning=Time.unscaledTime+30f; Plugin.Log?.LogWarning(
    "[EntregasArena] NPC aguardando uid="+GetComponent<Character>()?.UID+";"+reason);
  }
  private void Update() {
   if (Time.unscaledTime<_nextScan) { return; }
   _nextScan=Time.unscaledTime+0.5f;
   // The refresh after Ready picks up children added by then, including the dialogue instance.
   if (_renderers==null||(Ready&&!_cachedReady)) {
    _renderers=GetComponentsInChildren<Renderer>(true);
    _cachedReady=Ready;
   }
   bool visible=false;
   CharacterManager manager=CharacterManager.Instance;
   if (manager!=null) {
    foreach (Character player in manager.Characters.Values) {
     if (player==null||!player.IsLocalPlayer) { continue; }
     if (player.transform.position.y<=220f) { continue; }
     // 52900 is 230 squared, so a local player above y 220 and within 230 units makes the NPC
     // visible. With no such player, every renderer is disabled.
     if ((player.transform.position-transform.position).sqrMagnitude<52900f) {
      visible=true; break;
     }
    }
   }
   foreach (Renderer renderer in _renderers) {
    // Only renderers whose state differs are written.
    if (renderer!=null&&renderer.enabled!=visible) {
     renderer.enabled=visible;
    }
   }
  }
 }
}
