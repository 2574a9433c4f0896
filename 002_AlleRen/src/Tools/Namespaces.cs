// Namespace imported by six A3000F files; nothing in it is used yet.
namespace AlleRen.Classes { }
