/*
 * Gives a character a short conversation. It clones a trainer template prefab under the character
 * and replaces the template graph's nodes with a statement, a one-option choice and a closing
 * statement, all voiced under the character's name. A FrozenResidentDialogueHost on the character
 * holds the clone and a Ready flag, so later calls return true without cloning again. Any failed
 * step returns false.
 */
using System.Collections.Generic;
using SideLoader;
using UnityEngine;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;

namespace CodexSalaPretoTeste
{
    internal static class FrozenResidentDialogue
    {
        internal static bool Attach(Character character,string line)
        {
            if(character==null||string.IsNullOrEmpty(line))return false;
            var host=character.GetComponent<FrozenResidentDialogueHost>();
            // A host left with Ready false by an earlier failed call is reused rather than added a
            // second time.
            if(host!=null&&host.Ready)return true;
            if(host==null)host=character.gameObject.AddComponent<FrozenResidentDialogueHost>();
            var template=Resources.Load<GameObject>("editor/templates/TrainerTemplate");
            if(template==null){Debug.LogError("[SalaPreta] TrainerTemplate nao encontrado para o dialogo glacial.");return false;}
            var instance=Object.Instantiate(template);
            instance.name="Codex_Dialogo_Glacial_"+character.name;
            instance.transform.SetParent(character.transform,false);
            instance.transform.localPosition=Vector3.zero;
            instance.transform.localRotation=Quaternion.identity;
            var controller=instance.GetComponentInChildren<DialogueTreeController>(true);
            var actor=instance.GetComponentInChildren<DialogueActor>(true);
            // Destroying the clone on failure leaves nothing half-built under the character, and
            // Ready stays false so a later call can retry.
            if(controller==null||actor==null){Object.Destroy(instance);return false;}
            var source=controller.graph;
            if(source==null){Object.Destroy(instance);return false;}
            string name=character.Name;
            actor.SetName(name);
            var tree=source as DialogueTree;
            // _actorParameters is read through reflection. Only the first parameter is rebound to
            // this actor and name, and a graph that isn't a DialogueTree skips the step.
            List<DialogueTree.ActorParameter> parameters=tree==null?null
                :At.GetField<DialogueTree>(tree,"_actorParameters") as List<DialogueTree.ActorParameter>;
            if(parameters!=null&&parameters.Count>0){parameters[0].actor=actor;parameters[0].name=name;}
            // Clearing the nodes throws away the template's conversation, so the three nodes added
            // below make up the whole graph.
            source.allNodes.Clear();
            var statement=source.AddNode<StatementNodeExt>();statement.statement=new Statement(line);statement.SetActorName(name);
            var choice=source.AddNode<MultipleChoiceNodeExt>();choice.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Vou me lembrar disso.")));
            var end=source.AddNode<StatementNodeExt>();end.statement=new Statement("Que o frio mantenha seus sentidos despertos.");end.SetActorName(name);
            // The statement becomes the entry node, and choice output 0 leads to the closing
            // statement.
            source.primeNode=statement;source.ConnectNodes(statement,choice,-1,-1);source.ConnectNodes(choice,end,0,-1);
            // Activates the clone and the character, so the dialogue objects end up active.
            instance.SetActive(true);character.gameObject.SetActive(true);
            host.Template=instance;host.Ready=true;
            Debug.Log("[SalaPreta] Dialogo glacial conectado a "+name+".");
            return true;
        }
    }

    internal sealed class FrozenResidentDialogueHost:MonoBehaviour{internal GameObject Template;internal bool Ready;}
}
