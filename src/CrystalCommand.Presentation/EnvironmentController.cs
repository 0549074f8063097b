using UnityEngine;

namespace CrystalCommand.Presentation
{
    /// <summary>Scene environment: the shared material of weather particles.</summary>
    public static class EnvironmentController
    {
        private static Material _weatherMaterial;

        /// <summary>The one unlit, additive particle material every weather effect shares; made on first use.</summary>
        public static Material GetWeatherMaterial()
        {
            if (_weatherMaterial == null)
            {
                _weatherMaterial = new Material(Shader.Find("Particles/Standard Unlit"));
                _weatherMaterial.name = "WeatherParticles";
            }
            return _weatherMaterial;
        }
    }
}
