/*
 * Holds fixed dialogue for six village and arena characters, keyed by character UID string, and
 * writes it into an existing NodeCanvas dialogue graph. Apply looks up the profile and checks that
 * the graph has the expected layout: a greeting statement leading to a multiple-choice node whose
 * first two choices lead to statement nodes. It then swaps in new Statement objects for the
 * greeting, the two choice labels and the two replies. It returns true only when it changed text,
 * so the periodic scan that calls it changes nothing after the first success.
 */
using System;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace CodexMissaoMantimentos
{
    /// <summary>
    /// Six lines for one character: a greeting, two player choice labels (Topic and Personal), and
    /// the reply shown after each (Answer after Topic, Story after Personal), all tied to the
    /// character's UID string.
    /// </summary>
    internal sealed class LoreProfile
    {
        internal readonly string Uid, Greeting, Topic, Answer, Personal, Story;
        internal LoreProfile(string uid, string greeting, string topic, string answer,
                             string personal, string story)
        {
            Uid = uid; Greeting = greeting; Topic = topic; Answer = answer;
            Personal = personal; Story = story;
        }
    }

    internal static class VillageLore
    {
        /// <summary>
        /// One profile per character; Get returns the first profile whose Uid matches, so a second
        /// profile with the same Uid would never be used.
        /// </summary>
        internal static readonly LoreProfile[] All =
        {
            new LoreProfile("codex.character.aldeia.tomas",
                "Bem-vindo. Entre um telhado e outro, tambem conserto os suportes dos nossos postes.",
                "Quem mantem as luzes funcionando?",
                "Os postes guardam o caminho de Vale Manso quando anoitece. O sol artificial da arena e outro trabalho: Kael estuda seu nucleo. Separei uma pedra de mana para ele;se quiser ajudar,pergunte pela entrega.",
                "Por que ajudar a arena?",
                "Construir um lar nao basta se ninguem consegue voltar para ele. A luz ajuda os viajantes,mas nao detem o Colosso da Fornalha nem suas torretas. Prefiro reparar coisas do que contar os que faltam."),
            new LoreProfile("codex.character.aldeia.brena",
                "Voltou inteiro? Entao ainda temos tempo de cuidar de quem nao teve a mesma sorte.",
                "Ha feridos na arena?",
                "Nara atende os que voltam da Fornalha. As torretas queimam,a geada corta,e o Colosso nao se cansa facilmente. Separei uma bandagem para ela. A entrega termina fora da arena;nao precisa lutar.",
                "O frio ainda preocupa voce?",
                "O sol artificial ilumina a arena,nao toda esta regiao. Ainda colho plantas que resistem ao gelo. A luz pode enganar os olhos;um corpo ferido continua precisando de abrigo e cuidado."),
            new LoreProfile("codex.character.aldeia.ivo",
                "Voltei da estrada da Fornalha. Aquele sol fica aceso mesmo quando o resto do mundo escurece.",
                "O que encontrou na estrada?",
                "Mais adiante ficam as ruinas da Fenda. Muito alem delas, a arena tem paredes curvas e marcas de antigas maquinas. O caminho oeste e longo, mas os postes ajudam a encontrar a volta.",
                "Voce entrou na arena?",
                "Cheguei ate a entrada. Kael e Nara trabalham do lado de fora. Quando ouvi as engrenagens do Colosso,decidi que observar de longe tambem era uma forma de aprender."),
            new LoreProfile("codex.character.aldeia.rui",
                "Pode entrar. Enquanto eu estiver aqui,ninguem precisa enfrentar a noite sozinho.",
                "Como volto para a cidade de gelo?",
                "Saia por esta entrada e siga para leste. A abertura nos paredoes fica a cerca de cento e sessenta metros. Os postes ajudam depois que escurece.",
                "O que voce vigia agora?",
                "Viajantes vindos das ruinas e gente que acredita que o sol artificial venceu todos os perigos. A Fornalha continua la. Se for ate a arena, fale com os dois cuidadores antes de atravessar o portao."),
            new LoreProfile("codex.character.arena.kael.sol",
                "Aqui fora podemos conversar. La dentro,a Fornalha responde com ferro e fogo.",
                "O que e aquele sol?",
                "Um nucleo artificial suspenso acima da arena. Ele ilumina sem esperar a noite,mas nao controla as torretas. Estudo uma forma de entender sua luz. Tomas,em Vale Manso,separou uma pedra de mana para mim.",
                "Quem e o Colosso da Fornalha?",
                "Uma maquina de combate que guarda o centro. As torretas cobrem suas laterais,e seus golpes varrem quem chega sem preparo. Nao precisa enfrenta-lo para me entregar a pedra. Sou artifice,nao recrutador."),
            new LoreProfile("codex.character.arena.nara.medica",
                "Se veio ajudar,fique aqui fora. Se veio lutar,lembre-se de que eu nao consigo costurar imprudencia.",
                "Voce cuida dos feridos?",
                "Dos que conseguem sair. Brena,em Vale Manso,prepara bandagens para este posto. Se ela lhe confiar uma,entregue aqui. Tenho uma armadura de um antigo guarda Kazite para agradecer sua ajuda.",
                "A luz deixa a arena segura?",
                "Deixa os perigos mais visiveis. As torretas continuam disparando e o Colosso continua atacando. O sol e um conforto para os olhos,nao uma promessa de que todos vao voltar.")
        };

        /// <summary>
        /// Linear search by exact, case-sensitive string equality; it returns null when the UID has
        /// no profile, which the scan in Plugin treats as not a lore character.
        /// </summary>
        internal static LoreProfile Get(string uid)
        {
            return Array.Find(All, p => p.Uid == uid);
        }

        internal static bool Apply(Graph graph, string uid)
        {
            var profile = Get(uid);
            // A running tree is left alone so text never changes mid-conversation; the caller
            // tries again on its next scan.
            if (profile == null || graph.isRunning)
                return false;
            var entry = graph.primeNode as StatementNodeExt;
            var choices = graph.allNodes.Find(n => n is MultipleChoiceNodeExt) as MultipleChoiceNodeExt;
            // The layout must match: the start node is a statement whose single outgoing link goes
            // straight to the first multiple-choice node in allNodes. That node must have at least
            // three choices, each with its own outgoing link. Any other layout returns false with
            // nothing changed.
            if (entry == null || choices == null || entry.outConnections.Count != 1 ||
                entry.outConnections[0].targetNode != choices ||
                choices.availableChoices.Count < 3 ||
                choices.availableChoices.Count != choices.outConnections.Count)
                return false;
            // Choices and connections are paired by index: choice 0 leads to the node that gets
            // Answer, choice 1 to the node that gets Story, and choices from index 2 onward keep
            // their text.
            var first = choices.outConnections[0].targetNode as StatementNodeExt;
            var second = choices.outConnections[1].targetNode as StatementNodeExt;
            if (first == null || second == null)
                return false;
            // When greeting, answer and story already hold the profile text, it returns false, so
            // the caller logs nothing and no new Statement objects are allocated on each
            // two-second scan.
            if (entry.statement != null && entry.statement.text == profile.Greeting &&
                first.statement != null && first.statement.text == profile.Answer &&
                second.statement != null && second.statement.text == profile.Story)
                return false;
            // New Statement objects replace the old ones; node connections are not touched, so the
            // tree's flow stays the same and only the spoken text and labels change.
            var greeting = new Statement(profile.Greeting);
            var answer = new Statement(profile.Answer);
            var story = new Statement(profile.Story);
            var topic = new Statement(profile.Topic);
            var personal = new Statement(profile.Personal);
            entry.statement = greeting;
            first.statement = answer;
            second.statement = story;
            choices.availableChoices[0].statement = topic;
            choices.availableChoices[1].statement = personal;
            return true;
        }
    }
}
