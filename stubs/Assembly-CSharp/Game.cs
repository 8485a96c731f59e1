// Stand-in for Lethal Company's own code (Assembly-CSharp): the fields this mod reads and
// the methods it patches. The game's AI and terminal logic are not rebuilt.
using System.Collections.Generic;
using UnityEngine;

public class HoarderBugAI : MonoBehaviour
{
    public Vector3 nestPosition;
    public bool inChase;
    public PlayerControllerB angryAtPlayer;

    public void Update()
    {
    }
}

public class PlayerControllerB : MonoBehaviour
{
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;

    private void Start()
    {
    }
}

public class TerminalNodesList : ScriptableObject
{
    public List<TerminalNode> allTerminalNodes = new();
}

public class TerminalNode : ScriptableObject
{
    public string creatureName;
    public string displayText;
}
