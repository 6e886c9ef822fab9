// Namespace that CombatState.CastAndFields.cs imports; the types it reaches stand in CyroTix.
namespace CyroTix.Data { }
