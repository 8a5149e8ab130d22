/*
 * Adds a mission branch to an existing NPC dialogue and supplies the node that runs the quest
 * action there. Attach appends a mission option to the graph's first multiple-choice node. That
 * option leads to a DeliveryNode, its statement and an options node. The first option goes to a
 * second DeliveryNode with Act set and its statement, then back to the original choice. The second
 * option returns straight to that choice. Each DeliveryNode writes QuestService.Run's text into
 * its statement and continues.
 */
namespace CodexMissaoMantimentos { using NodeCanvas.Framework; using NodeCanvas.DialogueTrees; using System; using System.Collections.Generic; using UnityEngine;
 internal static class DialogueAddon { internal static bool Attach(Graph graph,string uid,string speaker,string mission=DeliveryCatalog.Original) {
  // Rejects graphs that are not DialogueTreeExt, running graphs, and uids outside the mission.
  if(!(graph is DialogueTreeExt)||graph.isRunning)return false;var spec=DeliveryCatalog.Get(mission);if(!spec.Includes(uid))return false;
  // Returns true with no changes when a matching DeliveryNode already exists. The choice and
  // connection counts must match so that oldCount becomes the new option's port index. The catch
  // removes created nodes in reverse order, trims the added choices, then rethrows.
  foreach(var scan in graph.allNodes){var hit=scan as DeliveryNode;if(hit!=null&&hit.NpcUid==uid&&hit.Mission==mission)return true;} var choice=graph.allNodes.Find(n=>n is MultipleChoiceNodeExt) as MultipleChoiceNodeExt; if(choice==null||choice.availableChoices.Count!=choice.outConnections.Count)return false; int oldCount=choice.availableChoices.Count; var created=new List<Node>(); try{ bool isGiver=uid==spec.GiverUid;
  var start=graph.AddNode<DeliveryNode>();created.Add(start);start.NpcUid=uid;start.Giver=isGiver;start.Mission=mission;StatementNodeExt text=graph.AddNode<StatementNodeExt>();created.Add(text);text.SetActorName(speaker);text.ContinueOnStatementFinished=true;start.Output=text; var options=graph.AddNode<MultipleChoiceNodeExt>();created.Add(options); var confirm=graph.AddNode<DeliveryNode>();created.Add(confirm);confirm.NpcUid=uid;confirm.Giver=isGiver;confirm.Act=true;confirm.Mission=mission; StatementNodeExt answer=graph.AddNode<StatementNodeExt>();created.Add(answer);answer.SetActorName(speaker);answer.ContinueOnStatementFinished=true;confirm.Output=answer;
  graph.ConnectNodes(start,text,-1,-1); graph.ConnectNodes(text,options,-1,-1);
  // The giver's accept text names the item, with a fixed word for the Original mission. Port 0
  // goes to the confirmation node and port 1 back to the conversation.
  options.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement(isGiver?"Aceitar e pegar 1 "+(mission==DeliveryCatalog.Original?"racao":spec.ItemName):"Entregar item / receber recompensa")));graph.ConnectNodes(options,confirm,0,-1);options.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Voltar a conversa.")));graph.ConnectNodes(options,choice,1,-1);
  graph.ConnectNodes(confirm,answer,-1,-1);graph.ConnectNodes(answer,choice,-1,-1); choice.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Missao: "+spec.Title)));graph.ConnectNodes(choice,start,oldCount,-1);return true;}catch{for(int i=created.Count-1;i>=0;i--)graph.RemoveNode(created[i],true,false);while(choice.availableChoices.Count>oldCount)choice.availableChoices.RemoveAt(choice.availableChoices.Count-1);throw;} } }
 /// <summary>
 /// Mission defaults to Original, matching Attach's default.
 /// </summary>
 public sealed class DeliveryNode : DTNode { public string NpcUid; public bool Giver, Act; public string Mission = DeliveryCatalog.Original;
 public StatementNodeExt Output; public override bool requireActorSelection { get { return false; } } protected override Status OnExecute(Component agent, IBlackboard bb) { var graph=DLGTree as DialogueTreeExt; Character player=graph==null?null:graph.Instigator; if(Output==null)return Status.Error; var spec = DeliveryCatalog.Get(Mission);
  // Errors if the mission no longer includes this uid or the Giver flag disagrees with the spec's
  // giver.
  if (!spec.Includes(NpcUid) || Giver != (NpcUid == spec.GiverUid)) { return Status.Error; }
  // The text is set before Continue(0), so the linked statement shows it. The player may be null
  // when the graph is not a DialogueTreeExt.
  Output.statement = new Statement(QuestService.Run(player, Giver, Act, Mission));
  DLGTree.Continue(0); return Status.Success; } } }
