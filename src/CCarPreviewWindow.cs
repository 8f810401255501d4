/*
 * Shows a rotatable 3D car inside a menu window. The car is built in a separate preview scene, and
 * on each update that scene's render target is copied into the window's background. Opening the
 * window enables the scene and creates its camera, but the car model is only created on a later
 * update. Closing disables the scene and destroys both the camera and the car. Changing the car,
 * color or flag texture rebuilds the whole model, because InitCar reads the stored name, color,
 * environment map and flag fields as they stand at that moment.
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Microsoft.Xna.Framework;

public class CCarPreviewWindow : CWindow {
    const string SHADER = "shaders\\Car";

    /// <summary>
    /// Counts updates since the window opened; OnUpdate waits until this passes 2 before it builds
    /// the car.
    /// </summary>
    int mUpdateCount;

    CCamera mCamera;
    CModel mCarModel;

    string mCarName;
    TColor mCarColor;
    string mEnvMap;
    string mFlagTexture;

    /// <summary>
    /// The defaults come from records keyed "00": car "00" in white, and the sky texture of track
    /// "00" as the environment map.
    /// </summary>
    public CCarPreviewWindow(string name, Rectangle rect, int renderOrder) : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true) {
        mUpdateCount = 0;

        mCamera = null;
        mCarModel = null;

        mCarName = "00";
        mCarColor = new TColor(1.0f, 1.0f, 1.0f);

        // If this texture name is null or empty, InitCar gives the body the "NoReflection"
        // technique and sets no environment map.
        mEnvMap = CDatabaseManager.GetTrackDB().GetRecord("00").mSkyTexture;
        mFlagTexture = GetFlagTextureName(0);
    }
    public static CWindow Create(string name, Rectangle rect, int renderOrder) {
        return new CCarPreviewWindow(name, rect, renderOrder);
    }

    /// <summary>
    /// The model is only rebuilt when one already exists; otherwise the next qualifying update
    /// builds the new car. Unlike a color or flag change, a rebuilt car here starts at its default
    /// rotation rather than keeping the player's angle.
    /// </summary>
    public void SetCar(string name) {
        mCarName = name;

        if (mCarModel != null) {
            EndCar();
            InitCar();
            mUpdateCount = 0;
        }
    }

    public string GetCar() {
        return mCarName;
    }
    public TColor GetColor() {
        return mCarColor;
    }

    public string GetFlagTexture() {
        return mFlagTexture;
    }

    public void SetColor(int index) {
        // The index becomes a string key for the color database, so index 3 looks up "3".
        mCarColor = CDatabaseManager.GetColorDB().GetColor("" + index);
        if (mCarModel != null) {
            // The current rotation is saved so the rebuilt car keeps the angle the player turned
            // it to.
            TAngle3 rot = mCarModel.GetRotation();

            EndCar();
            InitCar();

            mCarModel.SetRotation(rot);
        }
    }

    public void SetFlagTexture(int index) {
        mFlagTexture = GetFlagTextureName(index);
        
        if (mCarModel != null) {
            TAngle3 rot = mCarModel.GetRotation();

            EndCar();
            InitCar();

            mCarModel.SetRotation(rot);
        }
    }
    /// <summary>
    /// Out-of-range indices are clamped rather than rejected: 12 maps to the last name in the
    /// table, and -3 maps to the first, giving "cars\\textures\\FlagUSA".
    /// </summary>
    public static string GetFlagTextureName(int index) {
        string[] TEX = { "USA", "UK", "Canada", "France", "Germany", "Spain", "Italy", "Sweden", "Japan", "Singapore" };
        index = CMathUtils.Clamp(index, 0, TEX.Length - 1);
        return "cars\\textures\\Flag" + TEX[index];
    }

    protected override void OnOpen() {
        mUpdateCount = 0;

        CEngine.GetScene((int)ESceneId.CAR_PREVIEW).Enable(true);

        InitCamera();
    }

    protected override void OnClose() {
        CEngine.GetScene((int)ESceneId.CAR_PREVIEW).Enable(false);

        EndCamera();
        EndCar();
    }

    protected override void OnUpdate(TTime elapsed) {
        mUpdateCount++;

        // The background is refreshed on every update, including the ones before the car exists.
        SetBackgroundFromRenderTarget(CEngine.GetScene((int)ESceneId.CAR_PREVIEW));

        // After OnOpen resets the count, updates 1 and 2 only show the background, and the car is
        // created on update 3.
        if (mCarModel == null && mUpdateCount > 2) {
            InitCar();
        }
    }

    void InitCamera() {
        mCamera = CEngine.GetScene((int)ESceneId.CAR_PREVIEW).CreateCamera((int)ECameraId.CAR_PREVIEW, CCamera.EMode.PERSPECTIVE, 0.1f, 100.0f, 20.0f);
        // A 16:9 aspect ratio.
        mCamera.SetAspectRatio(1.7777777777777777778f);
        // The scale factor places the camera at (0, 2.34, 7.2), above and in front of the origin,
        // looking down at a point 0.4 above it.
        mCamera.SetPosition(new TVector3(0.0f, 2.6f, 8.0f) * 0.9f);
        mCamera.SetTarget(new TVector3(0.0f, 0.4f, 0.0f));
    }

    void InitCar() {
        CCarDatabase.TRecord record = CDatabaseManager.GetCarDB().GetRecord(mCarName);

        mCarModel = CEngine.GetScene((int)ESceneId.CAR_PREVIEW).CreateModel(record.mModelName);

        // The "shadow1" mesh is optional; when it is present, its maximum distance is set to 0.1.
        CMesh shadow1 = mCarModel.GetMesh("shadow1");
        if (shadow1 != null) {
            shadow1.SetMaxDistance(0.1f);
        }

        // "body1" may be missing. In that case no mesh matches it, and every mesh gets the plain
        // "NoReflection" technique with no color or flag applied.
        CMesh body1 = mCarModel.GetMesh("body1");

        CMesh mesh = mCarModel.GetFirstMesh();
        bool hasEnvMap = !string.IsNullOrEmpty(mEnvMap);
        while (mesh != null) {

            if (mesh == body1) {
                mesh.SetShader(SHADER, hasEnvMap ? "Reflection" : "NoReflection");
                mesh.ReplaceMainColor(mCarColor);
                // The flag texture goes into diffuse slot 0 of the body's first shader only, after
                // the body color has been replaced.
                mesh.GetShader(0).SetDiffuseTexture(0, mFlagTexture);
            } else {
                mesh.SetShader(SHADER, "NoReflection");
            }

            // Every shader of every mesh gets the same ambient light, three directional lights and
            // surface values; only the body's shaders also get the environment map.
            for (int s=0; s<mesh.GetShaderCount(); s++) {
                CShader shader = mesh.GetShader(s);

                if (mesh == body1) {
                    if (hasEnvMap) {
                        shader.SetEnvironmentMap(mEnvMap);
                    }
                }

                shader.SetAmbientColor(new TColor(0.2f));
                
                shader.SetLight(0, new TVector3(0.0f, 1.0f, 0.0f), new TColor(1.0f));
                shader.SetLight(1, new TVector3(1.0f, 0.0f, -0.5f), new TColor(0.6f));
                shader.SetLight(2, new TVector3(-0.5f, 0.0f, 1.0f), new TColor(0.4f));

                shader.SetShininess(1.0f);
                shader.SetSpecularPower(15.0f);
                shader.SetReflectivity(0.3f);
            }

            mesh = mCarModel.GetNextMesh();
        }
    }

    void EndCamera() {
        // The field is passed by ref, so DestroyCamera can update mCamera itself.
        CEngine.GetScene((int)ESceneId.CAR_PREVIEW).DestroyCamera(ref mCamera);
    }
    void EndCar() {
        // The field is passed by ref, so DestroyModel can update mCarModel itself; OnUpdate and
        // the setters test mCarModel for null afterwards.
        CEngine.GetScene((int)ESceneId.CAR_PREVIEW).DestroyModel(ref mCarModel);
    }

    /// <summary>
    /// Looks up the record for the currently selected car on each call, so the answer follows
    /// SetCar immediately.
    /// </summary>
    public bool CarAvailableInDemo() {
        CCarDatabase.TRecord record = CDatabaseManager.GetCarDB().GetRecord(mCarName);
        return record.mAvailableInDemo;
    }

    /// <summary>
    /// Each call adds stickPos to the first component of the car's rotation, so it does nothing
    /// until the model has been built.
    /// </summary>
    public void RotateCar(float stickPos) {
        if (mCarModel != null) {
            mCarModel.IncRotation( new TAngle3(stickPos, 0.0f, 0.0f, true) );
        }
    }
};
