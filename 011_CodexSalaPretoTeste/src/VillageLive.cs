/*
 * Gives a character a working conversation by cloning a template prefab under it and rebuilding
 * that prefab's dialogue graph from the resident's text. Attach builds a greeting statement that
 * leads to a three-choice menu. The first two replies lead back to the menu, and the farewell
 * reply has no outgoing link. VillageDialogueHost is an empty marker added after success, so later
 * calls return early. VillageResidentGuard holds a single ReadyAfter float.
 */
using System.Collections.Generic;
using UnityEngine;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;

namespace CodexSalaPretoTeste
{
	internal sealed class VillageResidentGuard : MonoBehaviour { internal float ReadyAfter; }

	internal static class VillageDialogue
	{
		internal static bool Attach(Character character, VillageResident resident)
		{
			// Because of the marker, repeat calls change nothing and still report success.
			if (character.GetComponent<VillageDialogueHost>() != null) return true;
			GameObject template = Resources.Load<GameObject>("editor/templates/TrainerTemplate");
			// Returns false before anything is created if the template resource is missing.
			if (template == null) return false;
			GameObject root = UnityEngine.Object.Instantiate(template);
			root.name = "Aldeia_Dialogo_" + resident.uid;
			root.transform.SetParent(character.transform, false);
			DialogueTreeController controller = root.GetComponentInChildren<DialogueTreeController>(true);
			DialogueActor actor = root.GetComponentInChildren<DialogueActor>(true);
			Graph graph = controller == null ? null : controller.graph;
			// Destroys the clone before failing, so no half-built dialogue object stays under the
			// character.
			if (graph == null || actor == null) { UnityEngine.Object.Destroy(root); return false; }
			string name = resident.name;
			actor.SetName(name);
			DialogueTree tree = graph as DialogueTree;
			// The actor parameter list is read by field name through At.GetField. When the list
			// has entries, the first one is pointed at this actor and name.
			List<DialogueTree.ActorParameter> parameters = tree == null ? null : At.GetField(tree, "_actorParameters") as List<DialogueTree.ActorParameter>;
			if (parameters != null && parameters.Count > 0)
			{
				parameters[0].actor = actor;
				parameters[0].name = name;
			}
			// Removes the template's own nodes, so only the nodes built below remain; primeNode is
			// reassigned to the greeting.
			graph.allNodes.Clear();
			StatementNodeExt root0 = graph.AddNode<StatementNodeExt>();
			root0.statement = new Statement(resident.greeting);
			root0.SetActorName(name);
			MultipleChoiceNodeExt menu = graph.AddNode<MultipleChoiceNodeExt>();
			graph.primeNode = root0;
			graph.ConnectNodes(root0, menu, -1, -1);
			string[] questions = { resident.topic, resident.personal, "Até mais." };
			string[] answers = { resident.answer, resident.story, "Que seu caminho seja tranquilo." };
			for (int i = 0; i < questions.Length; i++)
			{
				menu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement(questions[i])));
				StatementNodeExt reply = graph.AddNode<StatementNodeExt>();
				reply.SetActorName(name);
				reply.statement = new Statement(answers[i]);
				// Choice index i is tied to reply i: 0 pairs topic with answer, 1 pairs personal
				// with story, and 2 pairs the farewell line with its closing reply.
				graph.ConnectNodes(menu, reply, i, -1);
				// Only replies 0 and 1 link back to the menu.
				if (i < 2) graph.ConnectNodes(reply, menu, -1, -1);
			}
			root.SetActive(true);
			// The marker is added only after the graph is complete, so an attempt that returned
			// false can be retried.
			character.gameObject.AddComponent<VillageDialogueHost>();
			Debug.Log("[Aldeia] Conversa nativa conectada: " + name);
			return true;
		}
	}
	internal sealed class VillageDialogueHost : MonoBehaviour { }
}
