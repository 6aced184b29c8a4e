/*
 * Contract for objects exposing a prompt string and an Interact action.
 */
namespace MMO
{
    public interface IInteractable { string Prompt { get; } void Interact(); }
}
