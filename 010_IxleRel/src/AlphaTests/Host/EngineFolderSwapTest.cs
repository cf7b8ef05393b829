using System.IO;
using System.Runtime.Serialization;
using IxleRel;
using NUnit.Framework;

namespace AlphaTests.Host
{
    /// <summary>
    /// The controller's engine update: the old Engine folder is backed up to
    /// DataFolder/Cache/unloaded/Engine and the new files moved in; a failed move puts the backup back.
    /// </summary>
    [TestFixture]
    public class EngineFolderSwapTest
    {
        private string _root;
        private string _data;
        private string _update;
        private UpdatingController _controller;

        private class UpdatingController : EngineController
        {
            public bool Update(string newVersionLocation, out bool restartNecessary)
            {
                return MoveEngine(null, newVersionLocation, false, out restartNecessary, out _);
            }
        }

        [SetUp]
        public void SetUp()
        {
            string temp = Path.Combine(Path.GetTempPath(), "EngineFolderSwapTest", TestContext.CurrentContext.Test.Name);
            _root = Path.Combine(temp, "root");
            _data = Path.Combine(temp, "data");
            _update = Path.Combine(temp, "update");
            if (Directory.Exists(temp))
            {
                Directory.Delete(temp, true);
            }
            Write(Path.Combine(_root, "Engine", "EAEngine.dll"), "old");
            Write(Path.Combine(_root, "Engine", "x64", "native.dll"), "old native");
            Write(Path.Combine(_update, "EAEngine.dll"), "new");
            Write(Path.Combine(_update, "x64", "native.dll"), "new native");

            // Built without its constructor, which reads the entry assembly the test host lacks.
            _controller = (UpdatingController)FormatterServices.GetUninitializedObject(typeof(UpdatingController));
            typeof(EngineController).GetProperty(nameof(EngineController.RootFolder)).SetValue(_controller, _root);
            typeof(EngineController).GetProperty(nameof(EngineController.DataFolder)).SetValue(_controller, _data);
        }

        [Test]
        public void UpdateMovesTheNewEngineInAndKeepsTheOldOne()
        {
            Assert.IsTrue(_controller.Update(_update, out bool restartNecessary));

            // No engine was running to stop, so the new one is loaded by a restart.
            Assert.IsTrue(restartNecessary);
            Assert.AreEqual("new", File.ReadAllText(Path.Combine(_root, "Engine", "EAEngine.dll")));
            Assert.AreEqual("new native", File.ReadAllText(Path.Combine(_root, "Engine", "x64", "native.dll")));
            string backup = Path.Combine(_data, "Cache", "unloaded", "Engine");
            Assert.AreEqual("old", File.ReadAllText(Path.Combine(backup, "EAEngine.dll")));
            Assert.AreEqual("old native", File.ReadAllText(Path.Combine(backup, "x64", "native.dll")));
        }

        [Test]
        public void FailedUpdatePutsTheOldEngineBack()
        {
            // A folder where the update brings a file makes the move fail after EAEngine.dll was replaced.
            Directory.CreateDirectory(Path.Combine(_root, "Engine", "x64", "blocked.dll"));
            Write(Path.Combine(_update, "x64", "blocked.dll"), "new");

            Assert.IsFalse(_controller.Update(_update, out bool restartNecessary));

            Assert.IsTrue(restartNecessary);
            Assert.AreEqual("old", File.ReadAllText(Path.Combine(_root, "Engine", "EAEngine.dll")));
            Assert.AreEqual("new", File.ReadAllText(Path.Combine(_root, "Engine_bad", "EAEngine.dll")));
            Assert.IsFalse(Directory.Exists(Path.Combine(_data, "Cache", "unloaded", "Engine")));
        }

        private static void Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }
    }
}
