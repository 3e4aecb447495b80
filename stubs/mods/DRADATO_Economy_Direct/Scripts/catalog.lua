-- Economy Direct stand-in catalog: the offers whose stock quality the launcher grades.
return {
  { template = "Item_Ammo_Rifle", grade = 3 },
  { template = "Item_Armor_Light", grade = 2 },
  { template = "Item_Ingot_Steel", grade = 4 },
}
