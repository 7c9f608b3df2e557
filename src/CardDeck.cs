using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The deck of action cards, one card per round, read from a text resource: one card a line as
/// "id,kingAP,knightsAP,assassinsAP,shackles(0|1)"; lines starting with # are comments.
/// </summary>
public class CardDeck
{
    public List<ActionCard> cards = new List<ActionCard>();
    private int drawnCount;

    public int DeckSize => cards.Count;

    public static CardDeck Load(string name)
    {
        var deck = new CardDeck();
        foreach (var line in Resources.Load<TextAsset>(name).text.Split('\n'))
        {
            var text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#"))
            {
                continue;
            }
            var v = text.Split(',').Select(int.Parse).ToArray();
            deck.cards.Add(new ActionCard(v[0], v[1], v[2], v[3], v[4] != 0));
        }
        return deck;
    }

    public void Init()
    {
        Reset();
    }

    /// <summary>
    /// Every card is undrawn again with its printed points; the order is kept.
    /// </summary>
    public void Reset()
    {
        drawnCount = 0;
        foreach (var card in cards)
        {
            card.ResetCard();
        }
    }

    /// <summary>
    /// Shuffles the cards not drawn yet.
    /// </summary>
    public void Shuffle()
    {
        for (var i = cards.Count - 1; i > drawnCount; i--)
        {
            var j = Random.Range(drawnCount, i + 1);
            var card = cards[i];
            cards[i] = cards[j];
            cards[j] = card;
        }
    }

    public bool IsCardAvailable()
    {
        return drawnCount < cards.Count;
    }

    public ActionCard GetNextCard()
    {
        return cards[drawnCount++];
    }

    /// <summary>
    /// Draws the card with this id (the card another client or the record says was drawn). A card
    /// drawn again by a replay gets its printed points back.
    /// </summary>
    public ActionCard GetCard(int id, bool fromReplay)
    {
        var index = cards.FindIndex(c => c.ID == id);
        var card = cards[index];
        if (index >= drawnCount)
        {
            cards.RemoveAt(index);
            cards.Insert(drawnCount++, card);
        }
        if (fromReplay)
        {
            card.ResetCard();
        }
        return card;
    }

    public List<int> GetCardsIds()
    {
        return cards.Select(c => c.ID).ToList();
    }

    /// <summary>
    /// Puts the cards in the order another client sent.
    /// </summary>
    public void Synchronize(List<int> ids)
    {
        cards = ids.Select(id => cards.First(c => c.ID == id)).ToList();
    }

    /// <summary>
    /// Takes the shackles off one random card still in the deck (after a card was given extra
    /// shackles), so the deck keeps its number of shackles.
    /// </summary>
    public void RemoveShacklesFromRandomRemaining()
    {
        var withShackles = cards.Skip(drawnCount).Where(c => c.Shackles).ToList();
        if (withShackles.Count > 0)
        {
            withShackles[Random.Range(0, withShackles.Count)].UseShackles();
        }
    }
}
