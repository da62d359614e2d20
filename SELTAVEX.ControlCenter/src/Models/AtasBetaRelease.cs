/*
 * An ATAS beta release is the signed catalog's product entry; both names stand for one type.
 */
global using AtasBetaRelease = SELTAVEX.Shared.Dtos.AtasCatalogProduct;
