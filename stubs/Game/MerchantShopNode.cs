// Stand-in for the game's merchant dialogue step: opens the shop of the merchant beside the speaking actor for the character who talks.
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

public class MerchantShopNode : DTNode
{
    public override bool requireActorSelection { get { return false; } }

    protected override Status OnExecute(Component agent, IBlackboard blackboard)
    {
        DialogueTree tree = DLGTree;
        DialogueActor actor = tree.actorParameters.Count > 0 ? tree.actorParameters[0].actor : null;
        Merchant merchant = actor != null && actor.transform.parent != null ? actor.transform.parent.GetComponentInChildren<Merchant>(true) : null;
        Character customer = tree is DialogueTreeExt ext ? ext.Instigator : null;
        if (merchant == null || customer == null) return Status.Failure;
        merchant.ShowMerchantMenu(customer);
        tree.Stop(true);
        return Status.Success;
    }
}
