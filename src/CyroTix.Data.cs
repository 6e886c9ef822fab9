// Namespace that CombatState.11.cs imports; the types it reaches stand in CyroTix.
namespace CyroTix.Data { }
