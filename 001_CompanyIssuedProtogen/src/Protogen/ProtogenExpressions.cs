/*
 * Builds and caches one face material per FacialExpression, each cloned from a prefab face
 * material with that expression's texture applied. BuildExpressions must run before
 * GetFacialMaterial, which indexes the cache by the enum's integer value.
 */
using UnityEngine;

namespace CompanyIssuedProtogen.Protogen
{
    internal static class ProtogenExpressions
    {
        private static Material[] expressions;

        public static void BuildExpressions()
        {
            // The first call builds the materials, and later calls keep them.
            if (expressions is not null) return;

            expressions = new Material[6];
            expressions[(int)FacialExpression.None] = CreateUnLitExpressionMaterial(ProtogenPrefabs.face_none);
            expressions[(int)FacialExpression.Default] = CreateLitExpressionMaterial(ProtogenPrefabs.face_default);
            expressions[(int)FacialExpression.Dance] = CreateLitExpressionMaterial(ProtogenPrefabs.face_dance);
            expressions[(int)FacialExpression.Point] = CreateLitExpressionMaterial(ProtogenPrefabs.face_point);
            expressions[(int)FacialExpression.Paranoid] = CreateLitExpressionMaterial(ProtogenPrefabs.face_paranoid);
            expressions[(int)FacialExpression.Crash] = CreateLitExpressionMaterial(ProtogenPrefabs.face_crash);
        }

        /// <summary>
        /// Only None uses the unlit base, so the blank face does not glow.
        /// </summary>
        private static Material CreateUnLitExpressionMaterial(Texture2D texture)
        {
            Material material = new Material(ProtogenPrefabs.face_unlit);
            material.SetTexture("_BaseColorMap", texture);
            return material;
        }

        /// <summary>
        /// The same texture is used as base color and emissive map, so the face glows with its own
        /// image.
        /// </summary>
        private static Material CreateLitExpressionMaterial(Texture2D texture)
        {
            Material material = new Material(ProtogenPrefabs.face_lit);
            material.SetTexture("_BaseColorMap", texture);
            material.SetTexture("_EmissiveColorMap", texture);
            return material;
        }

        public static Material GetFacialMaterial(FacialExpression expression)
        {
            return expressions[(int)expression];
        }
    }
}
