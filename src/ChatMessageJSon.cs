/*
 * Holds a chat message and its turn number as public fields for JsonUtility to write and read.
 */
using UnityEngine;

public class ChatMessageJSon {
    public string Message;
    public int turnNumber;
}
